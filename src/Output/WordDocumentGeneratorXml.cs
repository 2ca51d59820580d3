/*
 * Fills a Word template with values from an XML data file and writes the result as a new .docx.
 * Generate stores the two sort property names in static fields, deletes any existing output and
 * converts the brush colours. It then calls the path-based GenerateDocument, which creates the
 * output folder and loads the data. That in turn calls the XElement-based GenerateDocument, which
 * copies the template into memory and rebuilds the main part's XML through Transform. Transform
 * replaces content controls, identified by their alias, with data chosen by XPath. The filled
 * package is then optionally shaded by severity and saved to the output path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;
using System.Xml.XPath;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Color = System.Drawing.Color;


namespace DrateZa.Output
{
    class WordDocumentGeneratorXml
    {
        private static string DataFileName { get; set; }
        private static string SelectDocuments { get; set; }
        private static string DocumentGenerationDirectory { get; set; }
        private static string DocumentGenerationFormatString { get; set; }
        private static string SelectDocumentName { get; set; }

        /// <summary>
        /// WordprocessingML main namespace; every element name below is built as w + local name so
        /// it matches the template's w:sdt, w:tbl, w:tc and other elements.
        /// </summary>
        private static XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        /// <summary>
        /// Child element names used as sort keys by the Table_Vulnerability branch of Transform;
        /// Generate sets them before each run, so they are shared by every call in the process.
        /// </summary>
        private static string vulnerabilityPrimarySortingPropertyName_local = string.Empty;
        private static string vulnerabilitySecondarySortingPropertyName_local = string.Empty;

        /// <summary>
        /// Returns the first w:sdt at any depth below ancestor whose sdtPr/alias w:val equals tag,
        /// so it matches the alias and not w:tag. Controls are tested lazily in document order. An
        /// sdt without an alias that is reached before the match makes .Value throw; that is logged
        /// and the result is null.
        /// </summary>
        private static XElement GetContentControlByTag(XContainer ancestor, string tag)
        {
            try
            {
                return ancestor.Descendants(w + "sdt")
                    .Where(
                        e =>
                            e.Elements(w + "sdtPr")
                                .Elements(w + "alias")
                                .Attributes(w + "val")
                                .FirstOrDefault().Value == tag)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Joins the text of every w:t under the control's sdtContent, so text split across runs
        /// ("/Data/" and "Client") reads as "/Data/Client". A null control or missing sdtContent is
        /// logged and gives null.
        /// </summary>
        private static string GetContentControlContents(XElement contentControl)
        {
            string content = String.Empty;
            try
            {
                content = contentControl.Element(w + "sdtContent")
                    .Descendants(w + "t")
                    .Select(t => (string) t)
                    .StringConcatenate();
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                return null;
            }

            return content;
        }

        /// <summary>
        /// Recursively copies a template node while replacing recognised content controls. The data
        /// argument is the current XPath context, and Repeat passes each selected row element down
        /// so nested selectors are relative to it. The result is an object because a branch may
        /// return an element, a list of lists, a lazy sequence, null or the node itself. The
        /// XElement constructor at the end flattens nested sequences and ignores nulls, so a null
        /// removes the node and a list splices its items into the parent.
        /// </summary>
        private static object Transform(XNode node, XElement document)
        {
            // Kept outside the try so the catch can report which control and selector were being
            // processed.
            string Content_Control_Name = "Error";
            string Xpath_Name = "Error";
            try
            {
                if (node is XElement)
                {
                    XElement element = (XElement) node;

                    // Controls whose XML contains the Table of Contents value skip alias handling
                    // and fall through to the plain copy, so their children are still transformed.
                    if (element.Name == w + "sdt" && !(element.ToString().Contains("w:val=\"Table of Contents\"")))
                    {
                        // Alias text of this control; a control without an alias throws here and
                        // the catch drops it from the output.
                        string tag = element.Elements(w + "sdtPr")
                            .Elements(w + "alias")
                            .Attributes(w + "val")
                            .FirstOrDefault()
                            .Value;

                        Content_Control_Name = tag;

                        // Config controls are removed entirely, since a null result is ignored by
                        // the parent XElement.
                        if (tag == "Config") return null;

                        #region Select Value

                        // SelectValue: the control's text is an XPath, and the first run is
                        // rebuilt keeping its non-text children such as w:rPr formatting, with the
                        // text replaced. For example, "/Data/Client" against
                        // <Data><Client>Acme</Client></Data> gives a run reading "Acme" in the
                        // template's formatting. A selector that matches nothing throws, and the
                        // control is dropped.
                        if (tag == "SelectValue")
                        {
                            XElement content = element.Element(w + "sdtContent").Element(w + "r");
                            string xpath = GetContentControlContents(element);

                            Xpath_Name = xpath;

                            var value = document.XPathSelectElement(xpath).Value;

                            return new XElement(w + "r",
                                content.Elements()
                                    .Where(e => (e.Name != w + "t"))
                                    .Select(e => e),
                                new XElement(w + "t", value));
                        }

                        #endregion

                        #region Repeat
                        // Repeat: for each element matched by the SelectRepeatingData XPath, the
                        // children of the Content control's sdtContent are transformed with that
                        // element as context. Zero matches leaves nothing. The Repeat wrapper and
                        // its selector control are not emitted. ToList forces the nested
                        // transforms to run here.
                        if (tag == "Repeat")
                        {
                            XElement contentControl_Content = GetContentControlByTag(element, "Content");
                            string xpath = GetContentControlContents(GetContentControlByTag(element, "SelectRepeatingData"));

                            Xpath_Name = xpath;

                            return document.XPathSelectElements(xpath)
                                .Select(d => contentControl_Content.Element(w + "sdtContent")
                                    .Elements()
                                    .Select(e => Transform(e, d))
                                    .ToList())
                                .ToList();
                        }

                        #endregion

                        #region Table_Host_and_Vulnerability
                        // Table_Host_and_Vulnerability: builds a table from the first w:tbl inside
                        // the Content control, with one output row per element matched by the
                        // SelectRows XPath. The wrapper control and selector do not appear in the
                        // output.
                        if (tag == "Table_Host_and_Vulnerability")
                        {
                            XElement content_ContentControl = GetContentControlByTag(element, "Content");
                            string xpath = GetContentControlContents(GetContentControlByTag(element, "SelectRows"));

                            Xpath_Name = xpath;

                            IEnumerable<XElement> selectedRows = document.XPathSelectElements(xpath);

                            XElement data_table =
                                content_ContentControl.Descendants(w + "tbl").FirstOrDefault();

                            // The second row is the prototype, and every template row after it is
                            // discarded. With zero selected rows the prototype is never read, so a
                            // header-only table only fails when rows are selected.
                            XElement protoRow = data_table.Elements(w + "tr").Skip(1).FirstOrDefault();

                            // Non-row children such as tblPr and tblGrid come first, then the
                            // template's first row as the header, then the generated rows.
                            XElement returnValue = new XElement(
                                w + "tbl",
                                data_table.Elements().Where(e => (e.Name != w + "tr")),
                                data_table.Elements(w + "tr").FirstOrDefault(),
                                selectedRows.Select(d => new XElement(
                                    w + "tr",
                                    protoRow.Elements()
                                        .Where(r => (r.Name != w + "tc")),

                                    protoRow.Elements(w + "tc")
                                        .Select(tc =>
                                        {
                                            XElement paragraph = tc.Elements(w + "p").FirstOrDefault();
                                            XElement paragraphRun = paragraph.Elements(w + "r").FirstOrDefault();

                                            // Each prototype cell's paragraph text, joined across
                                            // all its runs, is an XPath evaluated relative to the
                                            // row's data element. For example, "Port" against
                                            // <Host><Port>443</Port></Host> fills the cell with
                                            // "443".
                                            string xpathTableCell = paragraph.Value;

                                            // If any cell's selector matches nothing, the
                                            // exception is caught by Transform for this control
                                            // and the whole table is dropped.
                                            string xpathTableCellValue = d.XPathSelectElement(xpathTableCell).Value;

                                            // Only the cell's first paragraph and its first run's
                                            // formatting are kept; further paragraphs and runs in
                                            // the prototype cell do not appear in the output.
                                            return new XElement(
                                                w + "tc",
                                                tc.Elements().Where(z => z.Name != w + "p"),
                                                new XElement(w + "p",
                                                    paragraph.Elements()
                                                        .Where(z1 => z1.Name != w + "r"),
                                                    new XElement(w + "r",
                                                        paragraphRun.Elements()
                                                            .Where(
                                                                z2 =>
                                                                    z2.Name != w + "t"),
                                                        new XElement(w + "t", xpathTableCellValue))));
                                        })

                                )));

                            return returnValue;
                        }

                        #endregion

                        #region Table_Vulnerability

                        // Table_Vulnerability: same table construction as above, but the selected
                        // rows are ordered first by the primary and then by the secondary child
                        // element named in the static sort fields.
                        if (tag == "Table_Vulnerability")
                        {
                            XElement content_ContentControl = GetContentControlByTag(element, "Content");
                            string xpath = GetContentControlContents(GetContentControlByTag(element, "SelectRows"));

                            Xpath_Name = xpath;

                            bool firstSort;
                            bool secondSort;

                            // Keys named Port, SeverityNumber or Bid are compared as Int64 and all
                            // others as strings. For example, ports "80", "443" and "8080" sort as
                            // 443, 80, 8080 as strings but as 80, 443, 8080 numerically.
                            firstSort = isPropertyNameNumeric(vulnerabilityPrimarySortingPropertyName_local);
                            secondSort = isPropertyNameNumeric(vulnerabilitySecondarySortingPropertyName_local);

                            IOrderedEnumerable<XElement> sortedVulnerabilityVariable;
                            // String/string ordering, kept when neither key is numeric. The
                            // ordering is lazy, so its key selectors run only when the table below
                            // enumerates it.
                            sortedVulnerabilityVariable = document.XPathSelectElements(xpath)
                                .OrderBy(n => n.Element(vulnerabilityPrimarySortingPropertyName_local).Value)
                                .ThenBy(m => m.Element(vulnerabilitySecondarySortingPropertyName_local).Value);

                            // A row missing a sort element, or a numeric key that is empty or not
                            // an integer, throws during enumeration, and the catch drops the whole
                            // table.
                            if (firstSort == true && secondSort == true)
                            {
                                sortedVulnerabilityVariable = document.XPathSelectElements(xpath)
                                    .OrderBy(n => Convert.ToInt64(n.Element(vulnerabilityPrimarySortingPropertyName_local).Value))
                                    .ThenBy(m => Convert.ToInt64(m.Element(vulnerabilitySecondarySortingPropertyName_local).Value));
                            }
                            else if (firstSort == true && secondSort == false)
                            {
                                sortedVulnerabilityVariable = document.XPathSelectElements(xpath)
                                    .OrderBy(n => Convert.ToInt64(n.Element(vulnerabilityPrimarySortingPropertyName_local).Value))
                                    .ThenBy(m => m.Element(vulnerabilitySecondarySortingPropertyName_local).Value);
                            }
                            else if (firstSort == false && secondSort == true)
                            {
                                sortedVulnerabilityVariable = document.XPathSelectElements(xpath)
                                    .OrderBy(n => n.Element(vulnerabilityPrimarySortingPropertyName_local).Value)
                                    .ThenBy(m => Convert.ToInt64(m.Element(vulnerabilitySecondarySortingPropertyName_local).Value));
                            }

                            XElement dataTable =
                                content_ContentControl.Descendants(w + "tbl").FirstOrDefault();

                            // Second template row is the prototype for every sorted data row;
                            // later template rows are discarded.
                            XElement protoRow = dataTable.Elements(w + "tr").Skip(1).FirstOrDefault();

                            XElement returnValue = new XElement(
                                w + "tbl",
                                dataTable.Elements().Where(e => (e.Name != w + "tr")),
                                dataTable.Elements(w + "tr").FirstOrDefault(),
                                sortedVulnerabilityVariable.Select(d => new XElement(
                                    w + "tr",
                                    protoRow.Elements()
                                        .Where(r => (r.Name != w + "tc")),
                                    protoRow.Elements(w + "tc")
                                        .Select(tc =>
                                        {
                                            XElement paragraph = tc.Elements(w + "p").FirstOrDefault();
                                            XElement paragraphRun = paragraph.Elements(w + "r").FirstOrDefault();

                                            // Cell text is again an XPath relative to the current
                                            // sorted row element.
                                            string xpathTableCell = paragraph.Value;

                                            string xpathTableCellValue = d.XPathSelectElement(xpathTableCell).Value;

                                            return new XElement(
                                                w + "tc",
                                                tc.Elements().Where(z => z.Name != w + "p"),
                                                new XElement(w + "p",
                                                    paragraph.Elements()
                                                        .Where(z1 => z1.Name != w + "r"),
                                                    new XElement(w + "r",
                                                        paragraphRun.Elements()
                                                            .Where(
                                                                z2 =>
                                                                    z2.Name != w + "t"),
                                                        new XElement(w + "t", xpathTableCellValue))));
                                        })

                                )));

                            return returnValue;
                        }

                        #endregion

                        #region Conditional

                        // Conditional: the string value of the first element matched by
                        // SelectTestValue is compared with the Match control's text using exact,
                        // case-sensitive string equality.
                        if (tag == "Conditional")
                        {
                            string xpath = GetContentControlContents(GetContentControlByTag(element, "SelectTestValue"));

                            Xpath_Name = xpath;
                            string match = GetContentControlContents(
                                GetContentControlByTag(element, "Match"));
                            XElement content_contentControl = GetContentControlByTag(element, "Content");

                            // On a match, the Content control's children are transformed with the
                            // same data context; otherwise the whole control is removed. A test
                            // selector with no match throws and also removes the control.
                            if (document.XPathSelectElement(xpath).Value == match)
                            {
                                // The returned sequence is lazy; it is evaluated when the parent
                                // XElement consumes it.
                                return content_contentControl.Element(w + "sdtContent")
                                    .Elements()
                                    .Select(e => Transform(e, document));
                            }
                            else
                            {
                                return null;
                            }
                        }

                        #endregion
                        else
                        {
                            // Unrecognised aliases fall through to the plain copy below, so the
                            // control stays in the output and its nested controls are still
                            // processed.
                            string errorText = "The Content Control: " + Content_Control_Name +
                                               " is not recognized" + Environment.NewLine +
                                               "This content will not be processed correctly";
                        }
                    }

                    // Ordinary elements are rebuilt with the same name and attributes, and each
                    // child node is transformed in the same data context.
                    return new XElement(element.Name,
                        element.Attributes(),
                        element.Nodes().Select(n => Transform(n, document)));
                }

                // Text, comments and other non-element nodes are returned as they are.
                return node;
            }
            catch (Exception ex)
            {
                // Any failure returns null, so only the offending element or control is left out
                // and the rest of the document is still produced.
                string errorText = "Error detected in" + Environment.NewLine +
                                   "Content Control: " + Content_Control_Name + Environment.NewLine +
                                   "Selector: " + Xpath_Name + Environment.NewLine +
                                   "Error message: " + ex.Message;
                Log.log.Error(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Copies the template bytes into an expandable MemoryStream and opens the package there
        /// for editing, so the template file itself is not modified. The transformed root replaces
        /// the root of the part's XDocument before PutXDocument is called. If any step throws, the
        /// error is logged and no output file is created, because the file is only written after
        /// the package is closed.
        /// </summary>
        private static void GenerateDocument(XElement document, string name, string fileTemplateDocument, bool changeSeverityColor, Color colorInformationalSeverity, Color colorLowSeverity, Color colorMediumSeverity, Color colorHighSeverity, Color colorCriticalSeverity)
        {
            try
            {
                byte[] bytefile = System.IO.File.ReadAllBytes(fileTemplateDocument);

                using (MemoryStream stream = new MemoryStream())
                {
                    stream.Write(bytefile, 0, bytefile.Length);

                    using (
                        WordprocessingDocument doc = WordprocessingDocument.Open(stream, true))
                    {

                        XDocument docXml = LocalExtensions.GetXDocument(doc.MainDocumentPart);

                        XElement transformedDocument = (XElement)Transform(
                            LocalExtensions.GetXDocument(doc.MainDocumentPart).Root,
                            document);

                        docXml.Elements().First().ReplaceWith(transformedDocument);

                        LocalExtensions.PutXDocument(doc.MainDocumentPart);

                        // UpdateFieldsOnOpen makes Word offer to refresh fields such as a table of
                        // contents when the file opens. This needs an existing
                        // DocumentSettingsPart.
                        doc.MainDocumentPart.DocumentSettingsPart.Settings
                            .Append(new DocumentFormat.OpenXml.Wordprocessing.UpdateFieldsOnOpen() { Val = true });

                        // Shades any cell whose whole inner text exactly equals a severity label,
                        // so "High" matches but "High " or "high" does not. It assumes a matching
                        // cell already has tcPr; otherwise the exception is logged and nothing is
                        // written.
                        if (changeSeverityColor == true)
                        {
                            DocumentFormat.OpenXml.Wordprocessing.Body
                                body = doc.MainDocumentPart.Document.Body;

                            foreach (DocumentFormat.OpenXml.Wordprocessing.Table table in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>())
                            {
                                foreach (DocumentFormat.OpenXml.Wordprocessing.TableCell cell in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
                                {
                                    if (cell.InnerText == "Informational")
                                    {
                                        cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = ((colorToHexConverter(colorInformationalSeverity))) };
                                    }
                                    else if (cell.InnerText == "Low")
                                    {
                                        cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = ((colorToHexConverter(colorLowSeverity))) };
                                    }
                                    else if (cell.InnerText == "Medium")
                                    {
                                        cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = ((colorToHexConverter(colorMediumSeverity))) };
                                    }
                                    else if (cell.InnerText == "High")
                                    {
                                        cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = ((colorToHexConverter(colorHighSeverity))) };
                                    }
                                    else if (cell.InnerText == "Critical")
                                    {
                                        cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = ((colorToHexConverter(colorCriticalSeverity))) };
                                    }
                                }
                            }
                        }
                    }

                    // Runs after the package is disposed, so the stream holds the saved changes.
                    // CreateNew throws if the file exists, which is why Generate deletes it first.
                    using (FileStream fs = new FileStream(name, FileMode.CreateNew))
                    {
                        stream.WriteTo(fs);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Creates the output directory when it is missing, loads the XML data file as an XElement
        /// and passes both to the overload that builds the document. Errors are logged and not
        /// rethrown.
        /// </summary>
        private static void GenerateDocument(
            WordprocessingDocument doc,
           string fileTemplateDocument,
           string fileXmlData, string fileOutput,
           bool changeSeverityColor,
           Color colorInformationalSeverity,
           Color colorLowSeverity,
           Color colorMediumSeverity,
           Color colorHighSeverity,
           Color colorCriticalSeverity)
        {

            try
            {
                DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(fileOutput));
                if (!di.Exists)
                {
                    di.Create();
                }

                XElement document = XElement.Load(fileXmlData);
                GenerateDocument(document, fileOutput, fileTemplateDocument, changeSeverityColor, colorInformationalSeverity, colorLowSeverity, colorMediumSeverity, colorHighSeverity, colorCriticalSeverity);
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Public entry point. Here true only means no exception reached this method; failures
        /// inside the GenerateDocument overloads are logged there, and this still returns true.
        /// </summary>
        public static bool Generate(
           string fileTemplateDocument,
           string filePathOutputFile,
           string fileXmlData, bool changeSeverityColor,
           SolidColorBrush colorInformationalSeverity,
           SolidColorBrush colorLowSeverity,
           SolidColorBrush colorMediumSeverity,
           SolidColorBrush colorHighSeverity,
           SolidColorBrush colorCriticalSeverity,
           string vulnerabilityPrimarySortingPropertyName, string vulnerabilitySecondarySortingPropertyName)
        {

            // Must be set before Transform runs, because the Table_Vulnerability branch reads
            // these static fields.
            vulnerabilityPrimarySortingPropertyName_local = vulnerabilityPrimarySortingPropertyName;
            vulnerabilitySecondarySortingPropertyName_local = vulnerabilitySecondarySortingPropertyName;

            try
            {
                // Removing an existing output file lets the later FileStream with
                // FileMode.CreateNew succeed.
                if (File.Exists(filePathOutputFile))
                {
                    File.Delete(filePathOutputFile);
                }

                // The template is opened read-only here, and the WPF brush colours are converted
                // to System.Drawing colours for the shading step.
                using (WordprocessingDocument docWorkingGenerate = WordprocessingDocument.Open(fileTemplateDocument, false))
                {
                    GenerateDocument(docWorkingGenerate, fileTemplateDocument, fileXmlData, filePathOutputFile, changeSeverityColor, toDrawingColor(colorInformationalSeverity), toDrawingColor(colorLowSeverity), toDrawingColor(colorMediumSeverity), toDrawingColor(colorHighSeverity), toDrawingColor(colorCriticalSeverity));
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Produces "RRGGBB", the bare hex that w:shd fill takes, and drops alpha. For example,
        /// R=255, G=165, B=0 gives "FFA500".
        /// </summary>
        private static string colorToHexConverter(Color color)
        {
            // X2 pads each channel to two uppercase hex digits, so G=10 becomes "0A" and the
            // result always has six characters.
            return (color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2"));
        }

        /// <summary>
        /// Exact, case-sensitive match of the three sort keys that hold integers; any other name,
        /// including null or empty, is sorted as text.
        /// </summary>
        private static bool isPropertyNameNumeric(string propertyName)
        {
            if (propertyName == "Port")
            {
                return true;
            }
            else if (propertyName == "SeverityNumber")
            {
                return true;
            }
            else if (propertyName == "Bid")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Copies all four ARGB channels from the brush's WPF colour; alpha is later ignored by
        /// colorToHexConverter.
        /// </summary>
        private static Color toDrawingColor(SolidColorBrush solidColorBrush)
        {
            return Color.FromArgb(solidColorBrush.Color.A, solidColorBrush.Color.R, solidColorBrush.Color.G, solidColorBrush.Color.B);
        }
    }
}
