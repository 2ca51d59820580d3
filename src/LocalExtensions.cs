using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace DrateZa
{
    public static class LocalExtensions
    {
        /// <summary>
        /// Reads the part's XML once and keeps it on the part, so later calls and PutXDocument
        /// work on the same instance.
        /// </summary>
        public static XDocument GetXDocument(this OpenXmlPart part)
        {
            XDocument xDocument = part.Annotation<XDocument>();
            if (xDocument != null)
            {
                return xDocument;
            }
            using (Stream stream = part.GetStream())
            using (XmlReader reader = XmlReader.Create(stream))
            {
                xDocument = XDocument.Load(reader);
            }
            part.AddAnnotation(xDocument);
            return xDocument;
        }

        /// <summary>
        /// Writes the instance kept by GetXDocument back into the part.
        /// </summary>
        public static void PutXDocument(this OpenXmlPart part)
        {
            XDocument xDocument = part.GetXDocument();
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                xDocument.Save(writer);
            }
        }

        public static string StringConcatenate(this IEnumerable<string> source)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in source)
            {
                sb.Append(s);
            }
            return sb.ToString();
        }
    }
}
