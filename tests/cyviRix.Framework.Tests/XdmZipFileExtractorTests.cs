/*
 * Builds zip archives in memory with DotNetZip and checks that XdmZipFileExtractor returns only
 * the well-formed HL7 v3 ClinicalDocument files of an IHE XDM package. It also checks that an
 * archive without the package's top-level files yields nothing.
 */
using System.IO;
using cyviRix.Framework.Util;
using Ionic.Zip;
using Xunit;

namespace cyviRix.Framework.Tests
{
    public class XdmZipFileExtractorTests
    {
        private const string Cda = "<?xml version=\"1.0\"?><ClinicalDocument xmlns=\"urn:hl7-org:v3\"><id root=\"1\"/></ClinicalDocument>";

        /// <summary>
        /// With xdm true, the archive gets the package's INDEX.HTM and README.TXT plus distractors:
        /// METADATA.XML, a document in another namespace, and two malformed files whose names
        /// differ only in case. Both archives contain DOC0001.XML.
        /// </summary>
        private static byte[] Zip(bool xdm)
        {
            using (var zip = new ZipFile())
            using (var stream = new MemoryStream())
            {
                if (xdm)
                {
                    zip.AddDirectoryByName("IHE_XDM/SUBSET01");
                    zip.AddEntry("INDEX.HTM", "<html/>");
                    zip.AddEntry("README.TXT", "readme");
                    zip.AddEntry("IHE_XDM/SUBSET01/METADATA.XML", "<ClinicalDocument xmlns=\"urn:hl7-org:v3\"/>");
                    zip.AddEntry("IHE_XDM/SUBSET01/OTHER.xml", "<ClinicalDocument xmlns=\"urn:other\"/>");
                    zip.AddEntry("IHE_XDM/SUBSET01/BROKEN.XML", "<ClinicalDocument");
                    zip.AddEntry("IHE_XDM/SUBSET01/broken.xml", "<ClinicalDocument xmlns=\"urn:hl7-org:v3\">");
                }
                zip.AddEntry("IHE_XDM/SUBSET01/DOC0001.XML", Cda);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        [Fact]
        public void ExtractsOnlyCdaDocumentsOfAnXdmPackage()
        {
            // Only DOC0001.XML survives; FileName is the bare entry name without its folder, and
            // Xml is the file's text unchanged.
            var extracted = new XdmZipFileExtractor().Extract(Zip(true));
            Assert.Single(extracted);
            Assert.Equal("DOC0001.XML", extracted[0].FileName);
            Assert.Equal(Cda, extracted[0].Xml);
            Assert.Equal("application/xml", extracted[0].ContentType);
        }

        [Fact]
        public void ZipThatIsNotAnXdmPackageGivesNothing()
        {
            Assert.Empty(new XdmZipFileExtractor().Extract(Zip(false)));
        }
    }
}
