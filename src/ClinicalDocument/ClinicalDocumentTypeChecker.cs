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
                var document = new XmlDocument { XmlResolver = null };
                document.LoadXml(_xml);
                return document.DocumentElement.LocalName == "ClinicalDocument" && document.DocumentElement.NamespaceURI == Hl7V3Namespace;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
