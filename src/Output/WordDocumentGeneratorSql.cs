/*
 * Builds a Word report from a .docx template by replacing titled content controls with the results
 * of SQL queries run over a list of host vulnerability items, then optionally colours severity
 * cells. Generate removes any old output and GenerateDocument copies the template into memory.
 * Transform then walks the main document XML recursively, dispatching on each w:sdt's alias and
 * returning replacement content that LINQ to XML flattens into the new tree. The edited package is
 * written to the output path only after it is closed. The post processors reopen that file, so
 * they must run after it exists, and the only shared state is the static WordprocessingML
 * namespace w.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using DrateZa.Database;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using System.Xml.XPath;
using OpenXmlPowerTools;
using DrateZa.Helpers;
using Newtonsoft.Json;

namespace DrateZa.Output
{
    /// <summary>
    /// Every member is static; a report is produced by calling Generate, which drives the private
    /// steps below in order.
    /// </summary>
    public class WordDocumentGeneratorSql
    {
        /// <summary>
        /// WordprocessingML main namespace; every w:sdt, w:tbl, w:tr, w:tc, w:p, w:r and w:t lookup
        /// below is built from it, so an element in another namespace never matches these names.
        /// Chart elements are found through the OpenXmlPowerTools C and R names instead.
        /// </summary>
        private static XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        private static string DataFileName
        {
            get;
            set;
        }

        private static string SelectDocuments
        {
            get;
            set;
        }

        private static string DocumentGenerationDirectory
        {
            get;
            set;
        }

        private static string DocumentGenerationFormatString
        {
            get;
            set;
        }
        private static string SelectDocumentName
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true only when the output file exists afterwards, because the generation step
        /// logs and swallows its own errors. Failures in the post processors are logged and do not
        /// change the result, while an exception in deleting the old file or opening the template
        /// returns false. targetFormatWord2007 suppresses the update-fields setting, and
        /// AddNewLineAfterTableRowsContentType adds a separator paragraph after each table copy in
        /// the row-based table content types.
        /// </summary>
        public static bool Generate(string fileTemplateDocument, string filePathOutputFile, SqliteDatabaseHandler databaseHandler, List<HostVulnerabilityItem> hostVulnerabilityItems, bool targetFormatWord2007, bool changeSeverityCellColors, bool AddNewLineAfterTableRowsContentType)
        {
            try
            {
                Log.log.Debug("Generating report");

                // The old file has to go first: the writer opens the output with
                // FileMode.CreateNew, which throws when the file exists, and that error is only
                // logged, so a stale report would otherwise make the return value true.
                if (File.Exists(filePathOutputFile))
                {
                    Log.log.Debug("The file already exists, trying to delete file " + filePathOutputFile);
                    File.Delete(filePathOutputFile);
                    Log.log.Debug("File " + filePathOutputFile + " deleted");
                }

                // The template is opened read-only here; the report itself is built from a
                // separate in-memory copy of the template bytes.
                using (WordprocessingDocument wordDocument = WordprocessingDocument.Open(fileTemplateDocument, false))
                {
                    Log.log.Debug("Generating report document");
                    GenerateDocument(wordDocument, fileTemplateDocument, databaseHandler, hostVulnerabilityItems, filePathOutputFile, targetFormatWord2007, AddNewLineAfterTableRowsContentType);
                }

                // Kept in its own try so that a failing post processor leaves the written report
                // in place and the result still depends only on whether the file exists.
                try
                {
                    bool fixLineBreaks = true; // Always get rid of "\n"
                    Log.log.Debug("Running post processors");
                    runPostProcessors(filePathOutputFile, fixLineBreaks, changeSeverityCellColors);
                    Log.log.Debug("Running post processors done");
                }
                catch (Exception ex)
                {
                    Log.log.Error("An error ocurred while running post processors");
                    Log.log.Error(ex.Message);
                }

                // GenerateDocument logs and swallows its own errors, so the written file tells
                // whether the report was made.
                return File.Exists(filePathOutputFile);
            }
            catch (Exception e)
            {
                Log.log.Error("Error: " + e.Message);
                Log.log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Each enabled step opens the output file for editing, changes it and saves it on its own,
        /// line breaks first and severity colours second. An exception in the first step skips the
        /// second; both are caught by Generate.
        /// </summary>
        private static void runPostProcessors(string filePath, bool fixLineBreaks, bool changeSeverityCellColors)
        {
            Log.log.Debug("Running Word post processors.");

            if (fixLineBreaks)
            {
                Log.log.Debug("Running fix line breaks");
                postProcessorFixLineBreaks(filePath);
                Log.log.Debug("Fix line breaks done");
            }

            if (changeSeverityCellColors)
            {
                Log.log.Debug("Running change severity cell colors");
                postProcessorChangeSeverityColors(filePath);
                Log.log.Debug("Change severity cell colors done");
            }

            Log.log.Debug("Word post processors done.");
        }

        /// <summary>
        /// Finds every w:t in the body that holds a "\n" and replaces it with one w:t per non-empty
        /// piece, with a w:br between pieces. Empty pieces are dropped, so "A\n\nB\n" becomes w:t
        /// "A", w:br, w:t "B": repeated newlines collapse into one break and leading or trailing
        /// newlines vanish. A w:t holding only newlines is removed with nothing in its place.
        /// </summary>
        private static void postProcessorFixLineBreaks(string filePath)
        {
            var olChar = "\n";
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(filePath, true))
            {

                // ToList takes a snapshot first, because the loop inserts and removes Text
                // elements in the same tree it walks. New elements go in before the one being
                // processed, so they are not visited again.
                foreach (DocumentFormat.OpenXml.Wordprocessing.Text txt in wordDoc.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().ToList())
                {
                    if (txt.Text.Contains(olChar))
                    {
                        // Only "\n" is a separator here; a "\r" before it stays at the end of its
                        // piece.
                        var strings = txt.Text.Split(new string[] { olChar }, StringSplitOptions.RemoveEmptyEntries);
                        var firstrun = true;
                        foreach (string s in strings)
                        {
                            if (!firstrun)
                            {
                                txt.InsertBeforeSelf(new DocumentFormat.OpenXml.Wordprocessing.Break());
                            }
                            firstrun = false;

                            DocumentFormat.OpenXml.Wordprocessing.Text newText = new DocumentFormat.OpenXml.Wordprocessing.Text();
                            newText.Text = s;
                            txt.InsertBeforeSelf(newText);
                        }
                        // The original element is removed only after all its pieces have been
                        // inserted before it, which keeps them in the original order.
                        txt.Remove();
                    }
                }

                // Save writes the changed main part back; the package was opened editable, and
                // disposing it at the end of the using block commits the file.
                wordDoc.MainDocumentPart.Document.Save();
            }
        }

        /// <summary>
        /// Shades every table cell whose whole text matches one of five configured severity names,
        /// ignoring case, with that severity's configured colour, and sets its font colour when
        /// automatic font colour is off. Colours are read once from the application settings and
        /// converted to six-digit hex. A cell reading "High" matches a configured name "high", but
        /// "High risk" or "High " does not. Names are tested in the order informational, low,
        /// medium, high, critical, and the first match wins.
        /// </summary>
        private static void postProcessorChangeSeverityColors(string filePath)
        {
            var informationalColor = DrateZa.Properties.Settings.Default.SeverityColorInformational;
            var lowColor = DrateZa.Properties.Settings.Default.SeverityColorLow;
            var mediumColor = DrateZa.Properties.Settings.Default.SeverityColorMedium;
            var highColor = DrateZa.Properties.Settings.Default.SeverityColorHigh;
            var criticalColor = DrateZa.Properties.Settings.Default.SeverityColorCritical;

            var informationalFontColor = DrateZa.Properties.Settings.Default.SeverityFontColorInformational;
            var lowFontColor = DrateZa.Properties.Settings.Default.SeverityFontColorLow;
            var mediumFontColor = DrateZa.Properties.Settings.Default.SeverityFontColorMedium;
            var highFontColor = DrateZa.Properties.Settings.Default.SeverityFontColorHigh;
            var criticalFontColor = DrateZa.Properties.Settings.Default.SeverityFontColorCritical;

            using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(filePath, true))
            {
                // Descendants also returns nested tables, and the inner loop walks cells at any
                // depth, so a cell in a nested table can be visited more than once; it gets the
                // same colours each time.
                foreach (DocumentFormat.OpenXml.Wordprocessing.Table table in wordDoc.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Table>())
                {
                    foreach (DocumentFormat.OpenXml.Wordprocessing.TableCell cell in table.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
                    {
                        // InnerText joins the text of all runs in the cell, so a severity name
                        // split across runs by formatting still matches.
                        if (cell.InnerText.ToLower() == DrateZa.Properties.Settings.Default.SeverityColorInformationName.ToLower())
                        {
                            // A matched cell must already have w:tcPr; the new w:shd replaces any
                            // earlier shading with a clear pattern and the configured fill. If
                            // w:tcPr is missing the assignment throws, the remaining cells are not
                            // visited, and the exception reaches Generate's handler for post
                            // processors.
                            cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = colorToHexConverter(informationalColor) };
                            // Font colour is written only when automatic font colour is off, and
                            // only where the cell has a run with run properties.
                            if (!DrateZa.Properties.Settings.Default.SeverityFontColorAutomatic)
                            {
                                // Only the first run properties are changed
                                cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.RunProperties>().FirstOrDefault()?.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = colorToHexConverter(informationalFontColor) };
                            }
                        }
                        else if (cell.InnerText.ToLower() == DrateZa.Properties.Settings.Default.SeverityColorLowName.ToLower())
                        {
                            // The low, medium, high and critical branches repeat the same two
                            // steps with their own fill and font colour pair.
                            cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = colorToHexConverter(lowColor) };
                            if (!DrateZa.Properties.Settings.Default.SeverityFontColorAutomatic)
                            {
                                // Only the first run properties are changed
                                cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.RunProperties>().FirstOrDefault()?.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = colorToHexConverter(lowFontColor) };
                            }
                        }
                        else if (cell.InnerText.ToLower() == DrateZa.Properties.Settings.Default.SeverityColorMediumName.ToLower())
                        {
                            cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = colorToHexConverter(mediumColor) };
                            if (!DrateZa.Properties.Settings.Default.SeverityFontColorAutomatic)
                            {
                                // Only the first run properties are changed
                                cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.RunProperties>().FirstOrDefault()?.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = colorToHexConverter(mediumFontColor) };
                            }
                        }
                        else if (cell.InnerText.ToLower() == DrateZa.Properties.Settings.Default.SeverityColorHighName.ToLower())
                        {
                            cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = colorToHexConverter(highColor) };
                            if (!DrateZa.Properties.Settings.Default.SeverityFontColorAutomatic)
                            {
                                // Only the first run properties are changed
                                cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.RunProperties>().FirstOrDefault()?.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = colorToHexConverter(highFontColor) };
                            }
                        }
                        else if (cell.InnerText.ToLower() == DrateZa.Properties.Settings.Default.SeverityColorCriticalName.ToLower())
                        {
                            cell.TableCellProperties.Shading = new DocumentFormat.OpenXml.Wordprocessing.Shading() { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = colorToHexConverter(criticalColor) };
                            if (!DrateZa.Properties.Settings.Default.SeverityFontColorAutomatic)
                            {
                                // Only the first run properties are changed
                                cell.Descendants<DocumentFormat.OpenXml.Wordprocessing.RunProperties>().FirstOrDefault()?.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = colorToHexConverter(criticalFontColor) };
                            }
                        }
                    }
                }

                wordDoc.MainDocumentPart.Document.Save();
            }
        }

        /// <summary>
        /// The alpha channel is ignored. For example, R=255, G=128, B=0 gives "FF8000", the bare
        /// hex that both w:shd fill and w:color take.
        /// </summary>
        private static string colorToHexConverter(System.Drawing.Color color)
        {
            // X2 gives two upper-case hex digits per channel, padding small values, so 10 becomes
            // "0A" and the result is always six characters.
            return color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        /// <summary>
        /// Makes sure the output folder exists, then hands over to the overload that builds the
        /// report. Errors are logged and not rethrown, so Generate learns of a failure only from
        /// the missing output file.
        /// </summary>
        private static void GenerateDocument(WordprocessingDocument doc, string fileTemplateDocument, SqliteDatabaseHandler databaseHandler, List<HostVulnerabilityItem> hostVulnerabilityItems, string fileOutput, bool targetFormatWord2007, bool AddNewLineAfterTableRowsContentType)
        {
            try
            {
                // The path is made absolute first: for a bare file name such as "report.docx",
                // GetDirectoryName returns an empty string, which DirectoryInfo rejects, while the
                // full path yields the current directory.
                DirectoryInfo reportOutputDirectory = new DirectoryInfo(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileOutput)));

                if (!reportOutputDirectory.Exists)
                {
                    // Create also makes any missing parent folders.
                    reportOutputDirectory.Create();
                }

                GenerateDocument(databaseHandler, hostVulnerabilityItems, fileOutput, fileTemplateDocument, targetFormatWord2007, AddNewLineAfterTableRowsContentType);
            }
            catch (Exception e)
            {
                Log.log.Error(e.Message);
                Log.log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Builds the report from an in-memory copy of the template, so the template file is never
        /// changed. The package is edited on the stream and closed so its changes are flushed into
        /// the stream. Only then are the stream's bytes written to the output path; copying inside
        /// the inner using block would take the package before its changes were flushed.
        /// </summary>
        private static void GenerateDocument(SqliteDatabaseHandler databaseHandler, List<HostVulnerabilityItem> hostVulnerabilityItems, string name, string fileTemplateDocument, bool targetFormatWord2007, bool AddNewLineAfterTableRowsContentType)
        {
            try
            {
                // A growable MemoryStream is used rather than one wrapped around templateBytes,
                // because a stream built on a fixed array cannot expand when the edited package is
                // saved into it.
                byte[] templateBytes = File.ReadAllBytes(fileTemplateDocument);
                using (MemoryStream templateMemoryStream = new MemoryStream())
                {
                    templateMemoryStream.Write(templateBytes, 0, templateBytes.Length);

                    using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(templateMemoryStream, true))
                    {
                        XDocument xDoc = LocalExtensions.GetXDocument(wordDoc.MainDocumentPart);
                        Log.log.Info("Parsing template document");
                        // The root is transformed with the item list returned by the catch-all
                        // query over queryTable; every content control below works from this list
                        // or from a narrower list that a repeat branch passes down.
                        XElement newBodyChildContent = (XElement)Transform(wordDoc, LocalExtensions.GetXDocument(wordDoc.MainDocumentPart).Root, databaseHandler.GetHostVulnerabilityItems("SELECT * FROM queryTable", hostVulnerabilityItems), databaseHandler, AddNewLineAfterTableRowsContentType);
                        // The transformed root replaces the document's first element, and
                        // PutXDocument then runs on the main part while the package is still open.
                        xDoc.Elements().First().ReplaceWith(newBodyChildContent);
                        LocalExtensions.PutXDocument(wordDoc.MainDocumentPart);
                        // Unless the Word 2007 format is requested, w:updateFields is appended to
                        // the settings part so Word offers to refresh fields such as a table of
                        // contents when the file is opened. The settings part must exist; if not,
                        // the exception ends this method before anything is written.
                        if (!targetFormatWord2007)
                        {
                            wordDoc.MainDocumentPart.DocumentSettingsPart.Settings.Append(new DocumentFormat.OpenXml.OpenXmlElement[1]
                            {
                                 new DocumentFormat.OpenXml.Wordprocessing.UpdateFieldsOnOpen()
                                 {
                                     Val = DocumentFormat.OpenXml.OnOffValue.FromBoolean(true)
                                 }
                            });
                        }
                    }
                    // CreateNew fails when the file exists; Generate deletes any old file
                    // beforehand.
                    using (var fileStream = new FileStream(name, FileMode.CreateNew))
                    {
                        templateMemoryStream.WriteTo(fileStream);
                    }
                }

            }
            catch (Exception e)
            {
                // Write log
                Log.log.Error(e.Message);
                Log.log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Recursively turns one template node into its replacement. The result is an object
        /// because branches return an XElement, a string, a list of nested lists, a lazy sequence
        /// or null, and LINQ to XML content handling accepts all of them: sequences are flattened,
        /// strings become text and null adds nothing. Only w:sdt elements are dispatched on their
        /// alias, compared without case; other elements are rebuilt with their children
        /// transformed, and other nodes are returned as they are. Returning null removes the node
        /// from the output.
        /// </summary>
        private static object Transform(WordprocessingDocument wordDoc, XNode node, List<HostVulnerabilityItem> hostVulnerabilityItems, SqliteDatabaseHandler databaseHandler, bool AddNewLineAfterTableRowsContentType)
        {
            List<string> cellformattedTextStrings;
            string currentContentControlStatus = "Error";
            string selector = "Error";
            try
            {
                if (node is XElement) // Process Content Control
                {
                    XElement contentControl = node as XElement;
                    // The Table of Contents test looks at the whole serialized control, including
                    // everything nested in it, so any control whose subtree contains that
                    // attribute text is not dispatched. It is rebuilt at the end like an ordinary
                    // element, so controls inside it are still processed.
                    if ((contentControl.Name == w + "sdt") && (!(contentControl.ToString().Contains("w:val=\"Table of Contents\""))))
                    {
                        string identifyContentControlStatusElementName = string.Empty;
                        try
                        {
                            // The alias is the control's title. A control without one makes this
                            // chain throw, and the control is returned unchanged, so nothing
                            // nested in it is transformed either.
                            identifyContentControlStatusElementName = contentControl.Elements(w + "sdtPr").Elements(w + "alias").Attributes(w + "val").FirstOrDefault().Value;
                        }
                        catch (Exception cce)
                        {
                            Log.log.Error("Error occured trying to read tag information");
                            Log.log.Error(cce.Message);
                            Log.log.Error(cce.ToString());
                            return contentControl;
                        }


                        var tag = identifyContentControlStatusElementName;
                        {
                            currentContentControlStatus = tag;
                            // selectvalue: the control's text is a query, and ReadOne evaluates it
                            // against the current item list. The control becomes a single run that
                            // keeps every child of its first run except the w:t elements and
                            // carries the result as its only text. That run must sit directly in
                            // w:sdtContent, as in an inline control; otherwise runElement is null,
                            // the outer handler catches the exception and the control is dropped.
                            if (tag.ToLower() == "selectvalue")
                            {
                                Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                XElement runElement = contentControl.Element(w + "sdtContent").Element(w + "r");
                                selector = GetContentControlContents(contentControl);

                                Log.log.Debug("Value selector " + selector + " identified.");

                                string rowContent = databaseHandler.ReadOne(selector, hostVulnerabilityItems);

                                return new XElement(w + "r", runElement.Elements().Where(e => e.Name != w + "t"), new XElement(w + "t", rowContent));
                            }
                            else if (tag.ToLower() == "repeat")
                            {
                                // repeat: the Content child is repeated once for each value that
                                // GetRepeatingWhereClauseHost derives from the SelectRepeatingData
                                // query. Each pass narrows the items to SELECT * FROM queryTable
                                // WHERE column=value and transforms Content's children against
                                // them, so controls inside Content see only that value's rows.
                                // With three values and a Content of two paragraphs, six
                                // transformed elements come out; with no values, the control
                                // disappears. The helper controls themselves are never copied to
                                // the output.
                                try
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                    XElement content = GetContentControlByTag(contentControl, ("Content"));
                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, ("SelectRepeatingData")));

                                    Log.log.Debug("Selector " + selector + " identified.");

                                    string columnName = string.Empty;
                                    string queryTail = string.Empty;
                                    databaseHandler.GetColumnNameFromQuery(selector, out columnName, out queryTail);

                                    // Each where clause is appended right after "=", so it must
                                    // already be a complete SQL literal or expression.
                                    string repeatSelector = "SELECT * FROM queryTable WHERE " + columnName + "=";
                                    Log.log.Debug("Selector used for repating content " + repeatSelector + " identified.");


                                    // fetch all updated rows based on the where clauses from the original value table query
                                    List<object> listOfTransformedValueTable = new List<object>();
                                    foreach (var whereClause in databaseHandler.GetRepeatingWhereClauseHost(selector, columnName, hostVulnerabilityItems))
                                    {
                                        string repeatingSelectorAndWhereClause = repeatSelector + whereClause;
                                        Log.log.Debug("Where clause " + repeatingSelectorAndWhereClause + ".");

                                        List<HostVulnerabilityItem> tempHostVulnerabilityItems = databaseHandler.GetHostVulnerabilityItems(repeatingSelectorAndWhereClause, hostVulnerabilityItems);
                                        Log.log.Debug("Query retuned " + tempHostVulnerabilityItems.Count() + " rows.");

                                        var repetition = content.Element(w + "sdtContent").Elements()
                                            .Select(e => Transform(wordDoc, e, tempHostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType)).ToList();

                                        listOfTransformedValueTable.Add(repetition);
                                    }
                                    return listOfTransformedValueTable;
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    // On failure the control is rebuilt with its children
                                    // transformed; the Content and SelectRepeatingData controls
                                    // inside it then reach the unrecognized-alias path and stay as
                                    // they are in the template.
                                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                                }
                            }
                            else if (tag.ToLower() == "repeat2")
                            {
                                // repeat2 works like repeat but keeps the rest of the selector:
                                // when GetColumnNameFromQuery returns a non-empty tail T, each
                                // pass queries WHERE column=value AND T instead of WHERE
                                // column=value.
                                try
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                    XElement content = GetContentControlByTag(contentControl, ("Content"));
                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, ("SelectRepeatingData")));

                                    string columnName = string.Empty;
                                    string queryTail = string.Empty;
                                    databaseHandler.GetColumnNameFromQuery(selector, out columnName, out queryTail);

                                    string repeatSelector = "SELECT * FROM queryTable WHERE " + columnName + "=";

                                    // fetch all updated rows based on the where clauses from the original value table query
                                    List<object> listOfTransformedValueTable = new List<object>();
                                    foreach (var whereClause in databaseHandler.GetRepeatingWhereClauseHost(selector, columnName, hostVulnerabilityItems))
                                    {
                                        string repeatingSelectorAndWhereClause = string.Empty;
                                        if (queryTail == string.Empty)
                                        {
                                            repeatingSelectorAndWhereClause = repeatSelector + whereClause;
                                        }
                                        else
                                        {
                                            repeatingSelectorAndWhereClause = repeatSelector + whereClause + " AND " + queryTail;
                                        }
                                        List<HostVulnerabilityItem> tempHostVulnerabilityItems = databaseHandler.GetHostVulnerabilityItems(repeatingSelectorAndWhereClause, hostVulnerabilityItems);

                                        var repetition = content.Element(w + "sdtContent").Elements().Select(e => Transform(wordDoc, e, tempHostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType)).ToList();

                                        listOfTransformedValueTable.Add(repetition);
                                    }
                                    return listOfTransformedValueTable;
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                                }
                            }
                            else if (tag.ToLower() == "host_table")
                            {
                                // host_table: shows a modal WPF message box, which halts
                                // generation until it is closed, logs a warning and returns null,
                                // so the control is left out of the report.
                                MessageBox.Show("The content type " + tag.ToLower() +
                                " is no longer supported. Please use the raw_table content type instead. Contact MeldeVex on support@vendor.example if you need help with converting to the raw_table content type (free of charge).",
                                "Unsupported content type!",
                                MessageBoxButton.OK);
                                Log.log.Warn("The content type " + tag.ToLower() +
                                " is no longer supported. Please use the raw_table content type instead. Contact MeldeVex on support@vendor.example if you need help with converting to the raw_table content type (free of charge).");
                                return null;
                            }
                            else if (tag.ToLower() == "raw_table" || tag.ToLower() == "raw_table_columns")
                            {
                                // raw_table and raw_table_columns: Content must hold a w:tbl whose
                                // first row is a header and whose second row is the prototype. The
                                // output keeps the table's non-row children and the header, drops
                                // every other template row, and adds one row per query result row,
                                // each cell taking the value of the column at its position. An
                                // empty result leaves only the header. The returned table replaces
                                // the whole control, helper controls included.
                                int currentRowNumber = 0;
                                int currentCellNumber = 0;
                                XElement protoRow;
                                int numberOfRowsInTable;
                                int numberOfCellsInTable;
                                int numberOfCellsPerRow;
                                DataTable tableData;
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                    try
                                    {
                                        XElement content = GetContentControlByTag(contentControl, ("Content"));
                                        selector = GetContentControlContents(GetContentControlByTag(contentControl, ("SelectRows")));

                                        Log.log.Debug("Selector " + selector + ".");
                                        tableData = databaseHandler.GetSqlQueryResults(selector, hostVulnerabilityItems);

                                        {
                                            Log.log.Debug("Query returned " + tableData.Rows.Count + " rows.");
                                        }

                                        List<DataRow> allRowsFromDataTable = tableData.AsEnumerable().ToList();

                                        XElement table = content.Descendants(w + "tbl").FirstOrDefault();
                                        numberOfRowsInTable = table.Descendants(w + "tr").Count();
                                        numberOfCellsInTable = table.Descendants(w + "tc").Count();
                                        // Cells per row is the total cell count over the total row
                                        // count, for example 6 / 2 = 3 in a two-row, three-column
                                        // template; the counter rollover below relies on every
                                        // row, the prototype included, having that many cells. A
                                        // table with no rows makes this divide throw, and the
                                        // error message replaces the control.
                                        numberOfCellsPerRow = numberOfCellsInTable / numberOfRowsInTable;

                                        protoRow = table.Elements(w + "tr").
                                            Skip(1).
                                            FirstOrDefault();

                                        // proto row now points to the row that is to be used as template for the rest of the rows

                                        {
                                            // The Select lambdas are deferred and run while this
                                            // XElement is built, one cell after another in row
                                            // order, which lets the shared counters track
                                            // position. With three cells per row, cells 0 to 2
                                            // read row 0; the fourth cell sees the count at 3,
                                            // moves to row 1 and starts at column 0. Query columns
                                            // must therefore be in template column order.
                                            return
                                                new XElement(w + "tbl", table.Elements().
                                                Where(e => e.Name != w + "tr"),
                                                table.Elements(w + "tr").FirstOrDefault(), // Return first tr for header
                                                allRowsFromDataTable.Select(d => new XElement(w + "tr", protoRow.Elements().
                                                Where(r => r.Name != w + "tc"),
                                                protoRow.Elements(w + "tc").Select(tc => // Transform each table cell
                                                {
                                                    // Only the first paragraph and first run of the
                                                    // prototype cell are used; their non-run and
                                                    // non-text children survive, while further
                                                    // paragraphs and runs are dropped.
                                                    XElement paragraph = tc.Elements(w + "p").FirstOrDefault();
                                                    XElement run = paragraph.Elements(w + "r").FirstOrDefault();
                                                    if (currentCellNumber == numberOfCellsPerRow)
                                                    {
                                                        currentRowNumber += 1;
                                                        currentCellNumber = 0;
                                                    }


                                                    XElement newParagraph = new XElement(w + "p",
                                                        paragraph.Elements().Where(e => e.Name != w + "r"),
                                                        new XElement(w + "r",
                                                        run.Elements().Where(e => e.Name != w + "t"),
                                                        new XElement(w + "t", tableData.Rows[currentRowNumber].ItemArray[currentCellNumber])
                                                        ));
                                                    XElement newTC = new XElement(w + "tc", tc.Elements().
                                                        Where(e => e.Name != w + "p"), newParagraph
                                                        );
                                                    currentCellNumber += 1;
                                                    return newTC;
                                                }))
                                                ));
                                        }
                                    }
                                    catch (IndexOutOfRangeException io)
                                    {
                                        Log.log.Error("Error: Index out of range. This error is commonly caused by a mismatch between the number of columns in the SELECT clause, and the number of table columns in the Word template.");
                                        // The message string is returned as the result, so it
                                        // appears as text in place of the table.
                                        return "Index out of range. This error is commonly caused by a mismatch between the number of columns in the SELECT clause, and the number of table columns in the Word template.";
                                    }
                                    catch (Exception re)
                                    {
                                        Log.log.Error("Error occured while processing tag " + tag);
                                        Log.log.Error(re.Message);
                                        Log.log.Error(re.ToString());
                                        return re.Message;
                                    }
                                }
                            }

                            else if (tag.ToLower() == "raw_table_rows" || tag.ToLower() == "raw_table_2")
                            {
                                // raw_table_rows and raw_table_2: one copy of the Content table
                                // per result row, with the layout transposed so the row's field
                                // values fill the table's rows in order, one value per row. In a
                                // single-cell row the value replaces the text of that cell's first
                                // run; in a row with more cells it goes into the second cell, so
                                // the first can hold a label. With columns name, ip and port,
                                // template row 0 gets the name, row 1 the ip and row 2 the port;
                                // more fields than template rows makes ElementAt throw, and the
                                // exception message replaces the control.
                                Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                try
                                {
                                    XElement content = GetContentControlByTag(contentControl, "Content");
                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, "SelectRows"));

                                    Log.log.Debug("Selector " + selector + ".");

                                    DataTable tempDataTable = databaseHandler.GetSqlQueryResults(selector, hostVulnerabilityItems);

                                    List<DataRow> filteredHostsVulnerabilities = tempDataTable.AsEnumerable().ToList();

                                    {
                                        Log.log.Debug("Query returned " + filteredHostsVulnerabilities.Count() + " rows.");
                                    }

                                    List<object> listOfTransformedValueTable = new List<object>();
                                    foreach (var currentRow in filteredHostsVulnerabilities)
                                    {
                                        cellformattedTextStrings = new List<string>();
                                        foreach (DataColumn column in tempDataTable.Columns)
                                        {
                                            // Values are turned into strings with ToString, so
                                            // DBNull becomes empty and numbers follow the current
                                            // culture's format.
                                            cellformattedTextStrings.Add(currentRow[column].ToString());
                                        }

                                        var newTableTemplate = content.Descendants(w + "tbl").FirstOrDefault();

                                        // Each field is written into its own table row
                                        int rowCount = 0;
                                        // The row counter restarts for every result row, so each
                                        // copy is filled from its first row.
                                        XElement newTableRow = null;

                                        foreach (var cellformattedText in cellformattedTextStrings)
                                        {
                                            if (rowCount == 0)
                                            {
                                                // A deep copy of the template table is taken for
                                                // each result row, so the template is never edited
                                                // and each result gets its own table.
                                                newTableRow = new XElement(newTableTemplate);
                                            }

                                            var tableRow = newTableRow.Elements(w + "tr").ElementAt(rowCount);
                                            if (tableRow.Descendants(w + "tc").Count() == 1)
                                            {
                                                // The cell's first paragraph must hold a run with a
                                                // w:t; the value replaces that text as it is, and
                                                // any "\n" in it is turned into breaks later by
                                                // postProcessorFixLineBreaks.
                                                tableRow.Elements(w + "tc").ElementAt(0).Element(w + "p").Element(w + "r").Element(w + "t").Value = cellformattedText;
                                            }
                                            else
                                            {
                                                XElement firstCell = tableRow.Elements(w + "tc").ElementAt(0);
                                                XElement secondCell = tableRow.Elements(w + "tc").ElementAt(1);
                                                XElement firstParagraph = firstCell.Element(w + "p");
                                                XElement secondParagraph = secondCell.Element(w + "p");
                                                XElement firstRun = firstParagraph.Element(w + "r");
                                                XElement secondRun = secondParagraph.Element(w + "r");
                                                var firstText = firstRun.Element(w + "t");
                                                var secondText = secondRun.Element(w + "t");

                                                // Only the second cell's text changes; the first
                                                // cell keeps its template content and any cells
                                                // after the second are untouched.
                                                secondText.Value = cellformattedText;
                                            }
                                            rowCount++;
                                        }

                                        listOfTransformedValueTable.Add(newTableRow);
                                        if (AddNewLineAfterTableRowsContentType == true)
                                        {
                                            // The optional paragraph sits between consecutive
                                            // table copies to keep them apart; its
                                            // Environment.NewLine text later passes through
                                            // postProcessorFixLineBreaks like any other w:t.
                                            listOfTransformedValueTable.Add(new XElement(w + "p", new XElement(w + "r", new XElement(w + "t", Environment.NewLine))));
                                        }
                                    }

                                    return listOfTransformedValueTable;
                                }
                                catch (IndexOutOfRangeException io)
                                {
                                    Log.log.Error("Error: Index out of range. This error is commonly caused by a mismatch between the number of columns in the SELECT clause, and the number of table rows in the Word template.");
                                    return "Index out of range. This error is commonly caused by a mismatch between the number of columns in the SELECT clause, and the number of table rows in the Word template.";
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return re.Message;
                                }
                            }
                            else if (tag.ToLower() == "raw_table_rows_v2")
                            {
                                // raw_table_rows_v2: one copy of the Content table per result row,
                                // filling cells rather than rows. Cells are walked row by row in
                                // document order, and each cell whose first paragraph holds a run
                                // takes the next field value through FormatTextForXml, so
                                // multi-line values become text and break elements. Cells without
                                // a run, such as an empty cell, consume no value. With a 2 x 2
                                // template holding one empty cell and a three-column query, all
                                // three values land and the counts match.
                                Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                try
                                {
                                    XElement content = GetContentControlByTag(contentControl, "Content");
                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, "SelectRows"));

                                    Log.log.Debug("Selector " + selector + ".");

                                    DataTable tempDataTable = databaseHandler.GetSqlQueryResults(selector, hostVulnerabilityItems);

                                    List<DataRow> filteredHostsVulnerabilities = tempDataTable.AsEnumerable().ToList();

                                    {
                                        Log.log.Debug("Query returned " + filteredHostsVulnerabilities.Count() + " rows.");
                                    }

                                    List<object> listOfTransformedValueTable = new List<object>();
                                    foreach (var currentRow in filteredHostsVulnerabilities)
                                    {
                                        cellformattedTextStrings = new List<string>();
                                        foreach (DataColumn column in tempDataTable.Columns)
                                        {
                                            cellformattedTextStrings.Add(currentRow[column].ToString());
                                        }

                                        XElement tableAndContent = new XElement(content.Descendants(w + "tbl").FirstOrDefault());

                                        int rowCounter = 0;
                                        int cellCounter = 0;
                                        int internalcellCounter = 0;

                                        foreach (XElement rowContent in tableAndContent.Elements(w + "tr"))
                                        {
                                            foreach (XElement cell in rowContent.Descendants(w + "tc"))
                                            {
                                                // Every cell must have a paragraph; only its first
                                                // paragraph's first run is written, and other runs
                                                // keep their template text.
                                                XElement run = cell.Element(w + "p").Element(w + "r");

                                                try
                                                {
                                                    if (run != null)
                                                    {
                                                        var firstText = run.Element(w + "t");
                                                        // When the query returns fewer fields than the table
                                                        // has writable cells, the list index throws here,
                                                        // the error is logged and the cell keeps its
                                                        // template text; cellCounter does not advance, so
                                                        // later cells fail the same way.
                                                        FormatTextForXml(run, firstText, cellformattedTextStrings[cellCounter]);
                                                        cellCounter++;
                                                    }
                                                    else
                                                    {
                                                        Log.log.Info("Probably detected a multirow cell at row: "+ rowCounter + " cell: " + internalcellCounter);
                                                    }
                                                }
                                                catch (Exception ec)
                                                {
                                                    Log.log.Error("Can't add text to row: " + rowCounter + " cell: " + internalcellCounter);
                                                    Log.log.Error(ec.ToString());
                                                }

                                                internalcellCounter++;

                                            }
                                            rowCounter++;
                                        }
                                        // A count mismatch is only logged; the table is still
                                        // emitted, with surplus fields ignored or spare cells left
                                        // as in the template.
                                        if (cellformattedTextStrings.Count() != cellCounter)
                                        {
                                            Log.log.Error("There is a mismatch between the number of cells in the table, and the number of fields returned from your SQL query. The table has " + cellCounter + " cells while the SQL query returned + " + cellformattedTextStrings.Count() + " fields");
                                        }

                                        listOfTransformedValueTable.Add(tableAndContent);
                                        if (AddNewLineAfterTableRowsContentType == true)
                                        {
                                            listOfTransformedValueTable.Add(new XElement(w + "p", new XElement(w + "r", new XElement(w + "t", Environment.NewLine))));
                                        }
                                    }

                                    return listOfTransformedValueTable;
                                }
                                catch (IndexOutOfRangeException io)
                                {
                                    Log.log.Error("Error: Index out of range. This error is commonly caused by a mismatch between the number of columns in the SELECT clause, and the number of table rows in the Word template.");
                                    return "Index out of range. This error is commonly caused by a mismatch between the number of columns in the SELECT clause, and the number of table rows in the Word template.";
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return re.Message;
                                }
                            }
                            else if (tag.ToLower() == "vulnerability_table")
                            {
                                // vulnerability_table: a header plus one row per item returned by
                                // the SelectRows query, where each prototype cell's own text is
                                // itself a query. For each cell the items are narrowed to SELECT *
                                // FROM queryTable WHERE id = <clause for this row> <tail of the
                                // selector>, and ReadOne evaluates the cell's query against them,
                                // so every cell costs two database calls. Rows are matched to the
                                // clauses from GetRepeatingWhereClauseVulnerability by position.
                                try
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                    XElement content = GetContentControlByTag(contentControl, "Content");
                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, "SelectRows"));
                                    List<HostVulnerabilityItem> filteredHostsVulnerabilities = databaseHandler.GetHostVulnerabilityItems(selector, hostVulnerabilityItems);


                                    string columnName = string.Empty;
                                    string queryTail = string.Empty;
                                    databaseHandler.GetColumnNameFromQuery(selector, out columnName, out queryTail);

                                    // Get list of vulnerabilities to drive repeating content, it can be the query we need to use
                                    List<string> repeatWhereClauses = databaseHandler.GetRepeatingWhereClauseVulnerability(selector, columnName, hostVulnerabilityItems);

                                    string repeatSelector = string.Empty;
                                    string repeatTail = string.Empty;
                                    databaseHandler.GetSqlQueryTail(selector, out repeatTail);

                                    // The clause is appended right after "id =" and the tail after
                                    // a space, so both must be valid SQL fragments in those
                                    // places.
                                    repeatSelector = "SELECT * FROM queryTable WHERE id =";

                                    XElement table = content.Descendants(w + "tbl").FirstOrDefault();
                                    int numberOfRowsInTable = table.Descendants(w + "tr").Count();
                                    int numberOfCellsInTable = table.Descendants(w + "tc").Count();
                                    int numberOfCellsPerRow = numberOfCellsInTable / numberOfRowsInTable;

                                    XElement protoRow = table.Elements(w + "tr").
                                        Skip(1).
                                        FirstOrDefault();
                                    // proto row now points to the row that is to be used as template for the rest of the rows

                                    int currentRowNumber = 0;
                                    int currentCellNumber = 0;

                                    // Create the content inside the table
                                    {
                                        return
                                            new XElement(w + "tbl", table.Elements().
                                            Where(e => e.Name != w + "tr"),
                                            table.Elements(w + "tr").FirstOrDefault(), // Return first tr for header
                                            filteredHostsVulnerabilities.Select(d => new XElement(w + "tr", protoRow.Elements().
                                            Where(r => r.Name != w + "tc"),
                                            protoRow.Elements(w + "tc").Select(tc => // Transform each table cell
                                            {
                                                XElement paragraph = tc.Elements(w + "p").FirstOrDefault();
                                                XElement run = paragraph.Elements(w + "r").FirstOrDefault();
                                                string cellSelector = paragraph.Value;
                                                // Unlike raw_table, the counter is raised before the
                                                // row is used, so it rolls over when it reaches the
                                                // cells-per-row value: with three cells per row,
                                                // cells one to three use row 0 and the fourth starts
                                                // row 1.
                                                if (currentCellNumber == numberOfCellsPerRow)
                                                {
                                                    currentRowNumber += 1;
                                                    currentCellNumber = 0;
                                                }
                                                currentCellNumber += 1;

                                                // Needs at least as many clauses as result items;
                                                // with fewer, the list index throws and the whole
                                                // control falls back to a copy with its children
                                                // transformed.
                                                string repeatingSelectorAndWhereClause = repeatSelector + repeatWhereClauses[currentRowNumber] + " " + repeatTail;
                                                Log.log.Debug("Current row selector " + repeatingSelectorAndWhereClause + ".");

                                                List<HostVulnerabilityItem> currentHostVulnerabilityItemsRow = databaseHandler.GetHostVulnerabilityItems(repeatingSelectorAndWhereClause, hostVulnerabilityItems);

                                                Log.log.Debug("Query returned " + currentHostVulnerabilityItemsRow.Count() + " rows.");

                                                string readOne = databaseHandler.ReadOne(cellSelector, currentHostVulnerabilityItemsRow);

                                                XElement newCell = new XElement(w + "tc", tc.Elements().
                                                    Where(e => e.Name != w + "p"),
                                                    new XElement(w + "p",
                                                    paragraph.Elements().Where(e => e.Name != w + "r"),
                                                    new XElement(w + "r",
                                                    run.Elements().Where(e => e.Name != w + "t"),
                                                    new XElement(w + "t", readOne)
                                                    )));

                                                return newCell;
                                            }
                                            ))));
                                    }
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                                }
                            }
                            else if (tag.ToLower() == "conditional")
                            {
                                // conditional: ReadOne evaluates the SelectTestValue query, and
                                // the Match control's text picks the test. Only the exact,
                                // case-sensitive text NOT_EMPTY is handled: a non-empty value
                                // renders the Content control's children against the current
                                // items, while an empty value or any other Match text removes the
                                // whole control, helper controls included.
                                try
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");

                                    string selectorValueTest = GetContentControlContents(GetContentControlByTag(contentControl, "SelectTestValue"));
                                    Log.log.Debug("Current selector " + selectorValueTest + ".");
                                    string matchCondition = GetContentControlContents(GetContentControlByTag(contentControl, "Match"));
                                    // This contentControl contains the table that needs to be moved around...
                                    XElement itemToMove = GetContentControlByTag(contentControl, "Content");

                                    List<HostVulnerabilityItem> filteredHostsVulnerabilities = new List<HostVulnerabilityItem>();

                                    string rowContent = databaseHandler.ReadOne(selectorValueTest, hostVulnerabilityItems);

                                    switch (matchCondition)
                                    {
                                        case "NOT_EMPTY":
                                            if (rowContent != string.Empty)
                                            {
                                                // The Select is lazy, so these Transform calls run
                                                // later, when the parent element consumes the
                                                // sequence; Transform catches its own errors, so
                                                // nothing escapes at that point.
                                                return itemToMove.Element(w + "sdtContent").Elements().
                                                    Select(e => Transform(wordDoc, e, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType));
                                            }
                                            else
                                            {
                                                return null;
                                            }
                                        default:
                                            return null;
                                    }
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                                }
                            }
                            else if (tag.ToLower() == "pie_chart")
                            {
                                // pie_chart: the query's column names become the category names
                                // and each result row becomes one array of values, with the
                                // optional Title control's text as the single series name. A
                                // result with columns High and Low and one row 3, 5 gives
                                // categories High and Low and values [[3, 5]]. ChartUpdater
                                // rewrites the chart part that the Content's c:chart reference
                                // points to.
                                try
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                    XElement content = GetContentControlByTag(contentControl, "Content");
                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, "SelectRows"));

                                    Log.log.Debug("Current selector " + selector + ".");

                                    XElement titleSelector = GetContentControlByTag(contentControl, "Title");

                                    string titleString = string.Empty;
                                    if (titleSelector != null)
                                    {
                                        titleString = GetContentControlContents(titleSelector);
                                    }

                                    DataTable tempDataTable = databaseHandler.GetSqlQueryResults(selector, hostVulnerabilityItems);

                                    List<DataRow> filteredHostsVulnerabilities = tempDataTable.AsEnumerable().ToList();

                                    {
                                        Log.log.Debug("Query returned " + filteredHostsVulnerabilities.Count() + " rows.");
                                    }

                                    List<string> tableColumns = new List<string>();
                                    foreach (DataColumn column in tempDataTable.Columns)
                                    {
                                        tableColumns.Add(column.ColumnName);
                                    }

                                    string[] tableColumnsArray = tableColumns.ToArray();
                                    Log.log.Debug("Table columns identified: " + string.Join(",", tableColumns));

                                    List<double[]> tableValues = new List<double[]>();

                                    foreach (var currentRow in filteredHostsVulnerabilities)
                                    {
                                        List<double> tableValuesRow = new List<double>();

                                        foreach (DataColumn column in tempDataTable.Columns)
                                        {
                                            // Every field must parse as a number under the current
                                            // culture; a text value throws FormatException and the
                                            // control falls back to a copy with its children
                                            // transformed.
                                            tableValuesRow.Add(Convert.ToDouble(currentRow[column].ToString()));
                                        }

                                        tableValues.Add(tableValuesRow.ToArray());
                                    }
 
                                    ChartData chartData = new ChartData()
                                    {
                                        SeriesNames = new string[] { titleString },
                                        CategoryNames = tableColumnsArray,
                                        Values = tableValues.ToArray()
                                    };


                                    // The r:id on the first c:chart element locates the ChartPart
                                    // among the main part's relationships; without a chart
                                    // reference the data is not applied, but the drawing is still
                                    // returned.
                                    var chartRelId = content.Descendants(OpenXmlPowerTools.C.chart)
                                    .Attributes(OpenXmlPowerTools.R.id).FirstOrDefault();
                                    if (chartRelId != null)
                                    {
                                        Helpers.ChartUpdater.UpdateChart(
                                            (ChartPart)wordDoc.MainDocumentPart.GetPartById((string)chartRelId),
                                            chartData);
                                    }

                                    // Only the run holding the drawing is returned, so the
                                    // surrounding content control and any other Content children
                                    // are dropped.
                                    return content.Descendants(w + "drawing").FirstOrDefault()?.Parent;
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                                }
                            }
                            else if (tag.ToLower() == "bar_chart")
                            {
                                try
                                {
                                    Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                    XElement content = GetContentControlByTag(contentControl, "Content");

                                    selector = GetContentControlContents(GetContentControlByTag(contentControl, "SelectRows"));

                                    Log.log.Debug("Current selector " + selector + ".");

                                    var title = GetContentControlContents(GetContentControlByTag(contentControl, "Title"));
                                    DataTable tempDataTable = databaseHandler.GetSqlQueryResults(selector, hostVulnerabilityItems);

                                    List<DataRow> resultRows = tempDataTable.AsEnumerable().ToList();

                                    {
                                        Log.log.Debug("Query returned " + resultRows.Count() + " rows.");
                                    }

                                    List<string> tableColumns = new List<string>();
                                    foreach (DataColumn column in tempDataTable.Columns)
                                    {
                                        tableColumns.Add(column.ColumnName);
                                    }

                                    string[] tableColumnsArray = tableColumns.ToArray();

                                    // Each column becomes its own series, holding one value for
                                    // each result row.
                                    double[][] tableValues = new double[tempDataTable.Columns.Count][];
                                    {
                                        // For a result with columns A and B and rows (2, 4) and
                                        // (1, 3), the arrays grow row by row to A = [2, 1] and B =
                                        // [4, 3]. Each append builds a new array. With no rows,
                                        // every entry stays null.
                                        foreach (DataRow row in resultRows)
                                        {
                                            foreach (DataColumn column in tempDataTable.Columns)
                                            {
                                                tableValues[column.Ordinal] = (tableValues[column.Ordinal] ?? new double[0]).Append(Convert.ToDouble(row[column].ToString())).ToArray();
                                            }
                                        }

                                        // Bar layout: the column names are the series, and each
                                        // result row is a category named "Series" that holds one
                                        // value per series.
                                        ChartData chartData = new ChartData()
                                        {
                                            SeriesNames = tableColumnsArray,
                                            CategoryNames = Enumerable.Repeat("Series", resultRows.Count).ToArray(),
                                            CategoryDataType = OpenXmlPowerTools.ChartDataType.String,
                                            Values = tableValues
                                        };


                                        var chartRelId = content.Descendants(OpenXmlPowerTools.C.chart)
                                        .Attributes(OpenXmlPowerTools.R.id).FirstOrDefault();
                                        if (chartRelId != null)
                                        {
                                            Helpers.ChartUpdater.UpdateChart(
                                                (ChartPart)wordDoc.MainDocumentPart.GetPartById((string)chartRelId),
                                                chartData);
                                        }

                                        // As with pie_chart, only the run holding the drawing is
                                        // kept.
                                        return content.Descendants(w + "drawing").FirstOrDefault()?.Parent;

                                    }
                                }
                                catch (Exception re)
                                {
                                    Log.log.Error("Error occured while processing tag " + tag);
                                    Log.log.Error(re.Message);
                                    Log.log.Error(re.ToString());
                                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                                }


                            }


                            else if (tag.ToLower() == "templateinfo")
                            {
                                // templateinfo controls are left out of the report entirely.
                                Log.log.Info("Content type " + tag.ToLower() + " identified.");
                                return null;
                            }

                            // Any other alias, including helper names such as Content or
                            // SelectRows reached on their own, is logged, and the control is
                            // returned unchanged with no transformation inside it.
                            Log.log.Error("The Content Control: " + currentContentControlStatus + " is not recognized.");
                            return contentControl;
                        }
                    }
                    // Ordinary elements, and content controls passed over by the Table of Contents
                    // test, are rebuilt with each child node transformed.
                    return TransformChildNodes(wordDoc, contentControl, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType);
                }

                // Text, comment and other non-element nodes are returned as they are; because they
                // still belong to the template tree, LINQ to XML adds a copy when they are placed
                // in the new tree.
                return node;
            }
            catch (Exception e)
            {
                // An unexpected error drops the node, since null adds nothing to its parent.
                Log.log.Error(e.Message);
                Log.log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Rebuilds an element with the same name and attributes, passing each child node through
        /// Transform. Attributes and nodes that still belong to the template are copied when added,
        /// and list results from the repeat branches are flattened into the new element's children.
        /// </summary>
        private static XElement TransformChildNodes(WordprocessingDocument wordDoc, XElement element, List<HostVulnerabilityItem> hostVulnerabilityItems, SqliteDatabaseHandler databaseHandler, bool AddNewLineAfterTableRowsContentType)
        {
            return new XElement(element.Name, element.Attributes(),
                element.Nodes().Select(n => Transform(wordDoc, n, hostVulnerabilityItems, databaseHandler, AddNewLineAfterTableRowsContentType))
                );
        }

        /// <summary>
        /// Collects the text of every w:t under the control's w:sdtContent in document order and
        /// passes it to StringConcatenate, so a query that Word has split across several runs is
        /// read back as one string. Text from separate paragraphs is collected with no separator
        /// added between them. A null control, or one without w:sdtContent, returns null after
        /// logging.
        /// </summary>
        private static string GetContentControlContents(XElement contentControl)
        {
            string contentTextString = string.Empty;

            try
            {
                return LocalExtensions.StringConcatenate(contentControl.Element(w + "sdtContent").Descendants(w + "t")
                        .Select(t => (string)t));
            }
            catch (Exception e)
            {
                Log.log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first w:sdt at any depth below ancestor, in document order, whose alias
        /// equals tag ignoring case, or null when none does. Every w:sdt checked before the match
        /// must have an alias; one without it makes the search throw, and null is returned after
        /// logging. Callers that then use a null result fail inside their own try and take their
        /// fallback.
        /// </summary>
        private static XElement GetContentControlByTag(XContainer ancestor, string tag)
        {
            try
            {
                return ancestor.Descendants(w + "sdt").
                    Where(e => e.Elements(w + "sdtPr").Elements(w + "alias").Attributes(w + "val").FirstOrDefault().Value.ToLower() == tag.ToLower()).
                    FirstOrDefault();
            }
            catch (Exception e)
            {
                Log.log.Error(e.Message);
                Log.log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Writes text into a run, splitting it on any line ending: the first line replaces
        /// firstTextElement's value, and each further line goes into a copy of it appended to the
        /// run, with a w:br between lines. Empty lines are kept, so "a\n\nb" gives a, br, empty,
        /// br, b. Breaks and copies are appended at the end of the run, after any elements that
        /// already follow the first w:t.
        /// </summary>
        private static void FormatTextForXml(XElement currentRunElement, XElement firstTextElement, string text)
        {
            // At each position the first listed separator that matches is used, and "\r\n" is
            // listed before "\r" alone, so a Windows line ending counts as one separator rather
            // than two.
            string[] lineBreaks = new string[] { Environment.NewLine, "\n", "\r\n", "\r" };
            string[] textLines = text.Split(lineBreaks, StringSplitOptions.None);

            for (int i = 0; i < textLines.Count(); i++)
            {
                if (i == 0)
                {
                    firstTextElement.Value = textLines[i];
                }
                else
                {
                    // The copy keeps firstTextElement's attributes, such as xml:space, before its
                    // value is overwritten.
                    XElement nextLineTextArea = new XElement(firstTextElement);
                    nextLineTextArea.Value = textLines[i];
                    currentRunElement.Add(nextLineTextArea);
                }
                // A break follows every line except the last, so one line adds no w:br and three
                // lines add two.
                if (textLines.Count() > 1 && textLines.Count() - 1 != i)
                {
                    currentRunElement.Add(new XElement(w + "br"));
                }
            }
        }
    }
}
