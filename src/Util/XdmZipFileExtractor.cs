using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using cyviRix.Framework.ClinicalDocument;

namespace cyviRix.Framework.Util
{
    /// <summary>
    /// Pulls clinical XML documents out of an IHE XDM exchange zip, skipping the package's own
    /// index and metadata files.
    /// </summary>
    public class XdmZipFileExtractor
    {
        /// <summary>
        ///  Takes a zip file as bytes. Assuming the file is an XDM IHE zip file, the
        /// method extracts all the XML and return the list as string values.
        /// </summary>
        /// <param name="zipFileAsBytes"></param>
        /// <returns></returns>
        public List<ExtractedXml> Extract(byte[] zipFileAsBytes)
        {
            List<ExtractedXml> filesExtracted = new List<ExtractedXml>();

            using (ZipFile zf = ZipFile.Read(new MemoryStream(zipFileAsBytes)))
            {
                // Make sure this is an IHE_XDM zip file.
                if (!IsIheXdmZipFile(zf))
                {
                    // A zip that does not look like an XDM package yields an empty list rather
                    // than an error.
                    return filesExtracted;
                }

                // Extract all the xml files in all the subdirectories
                foreach (ZipEntry e in zf)
                {
                    if (!e.IsDirectory)
                    {
                        // we only want to grab the xml files, but not the METADATA.XML
                        string fileName = Path.GetFileName(e.FileName);
                        string extension = Path.GetExtension(fileName);
                        // Only entries ending in .xml in any letter case qualify; METADATA.XML is
                        // excluded because it describes the package rather than holding a clinical
                        // document.
                        if (!string.IsNullOrEmpty(extension) && string.Compare(".xml", extension, StringComparison.OrdinalIgnoreCase) == 0 &&
                            string.Compare("METADATA.XML", fileName, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            string xml = GetXmlFileContents(e);
                            if (!string.IsNullOrEmpty(xml))
                            {
                                // Make sure we only grab the xml files which are Ccd or CDA R2 type documents
                                ClinicalDocumentTypeChecker cdtc = new ClinicalDocumentTypeChecker(xml);
                                // XML that is not a CCD-type document is dropped silently, so the
                                // result may be empty even for a valid package.
                                if (cdtc.IsCcdTypeDocument())
                                {
                                    filesExtracted.Add(new ExtractedXml(xml, fileName));
                                }
                            }
                        }
                    }
                }
            }

            return filesExtracted;
        }

        private string GetXmlFileContents(ZipEntry e)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                e.Extract(ms);
                ms.Position = 0;
                // The reader uses its default encoding detection; the reader is not disposed, but
                // the memory stream is disposed by the using block.
                StreamReader sr = new StreamReader(ms);
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Scores the package on its standard layout: each directory whose path contains IHE_XDM,
        /// each INDEX.HTM and each README.TXT adds one point.
        /// </summary>
        private bool IsIheXdmZipFile(ZipFile zf)
        {
            int iheXdmScore = 0;
            // there are specific directories and files which are standard with
            // and IHE_XDM zip file  Files include INDEX.HTM, README.TXT, and a METADATA.XML file
            // Directories include IHE_XDM
            foreach (ZipEntry e in zf)
            {
                if (e.IsDirectory)
                {
                    // GetDirectoryName strips the last segment, so for an entry
                    // "IHE_XDM/SUBSET01/" the tested name is "IHE_XDM/SUBSET01" with the trailing
                    // separator removed.
                    string dirname = Path.GetDirectoryName(e.FileName);
                    if (!string.IsNullOrEmpty(dirname) && dirname.Contains("IHE_XDM"))
                    {
                        ++iheXdmScore;
                    }
                }
                else
                {
                    string fileName = Path.GetFileName(e.FileName);
                    if (string.Compare("INDEX.HTM", fileName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ++iheXdmScore;
                    }

                    if (string.Compare("README.TXT", fileName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ++iheXdmScore;
                    }
                }
            }

            // Three points are needed, e.g. INDEX.HTM + README.TXT + one IHE_XDM directory;
            // packages stored without directory entries score at most two from files alone unless
            // duplicates exist.
            return iheXdmScore >= 3;
        }

        public class ExtractedXml
        {
            public ExtractedXml(string xml, string fileName)
            {
                Xml = xml;
                FileName = fileName;
                // Every extracted document is reported as application/xml.
                ContentType = "application/xml";
            }

            public string FileName { get; set; }

            public string Xml { get; set; }

            public string ContentType { get; set; }
        }
    }
}
