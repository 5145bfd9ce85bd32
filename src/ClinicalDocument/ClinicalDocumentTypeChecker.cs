using System.IO;
using System.Xml;

namespace cyviRix.Framework.ClinicalDocument
{
    /// <summary>
    /// Tells whether an XML text is an HL7 CDA R2 document, the form CCD documents take.
    /// </summary>
    public class ClinicalDocumentTypeChecker
    {
        private const string Hl7V3Namespace = "urn:hl7-org:v3";
        private readonly string _xml;

        public ClinicalDocumentTypeChecker(string xml)
        {
            _xml = xml;
        }

        /// <summary>
        /// True when the root element is ClinicalDocument in the HL7 v3 namespace; false for any
        /// other or unreadable XML.
        /// </summary>
        public bool IsCcdTypeDocument()
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(_xml), settings))
                {
                    return reader.MoveToContent() == XmlNodeType.Element
                        && reader.LocalName == "ClinicalDocument" && reader.NamespaceURI == Hl7V3Namespace;
                }
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
