/*
 * Reads descriptive metadata from a Word template. The file is opened read-only with the Open XML
 * SDK, a TemplateFile is filled with defaults, and fields are then overwritten from content
 * controls in the main document part whose tags match known names. Any failure is logged and
 * turned into a placeholder TemplateFile that carries the error message instead of the metadata.
 */
using DocumentFormat.OpenXml.Packaging;
using DrateZa.Helpers;
using System;
using System.IO;
using System.Linq;


namespace DrateZa.Parsers
{
    public class TemplateInfoParser
    {
        /// <summary>
        /// Version, VersionNews and Author stay unset unless their tags are found; Description and
        /// ImageUri start from the defaults set below.
        /// </summary>
        public TemplateFile? ReadTemplateInfo(string filePath)
        {
            try
            {
                TemplateFile resultTemplateFile = new();
                Log.log.Debug("Reading template information from " + filePath);
                resultTemplateFile.FilePath = filePath;
                resultTemplateFile.FileName = Path.GetFileNameWithoutExtension(filePath);
                resultTemplateFile.Description = "Description missing";
                resultTemplateFile.ImageUri = string.Empty;
                using (WordprocessingDocument wordDoc =
                    WordprocessingDocument.Open(filePath, false))
                {
                    Log.log.Debug("Parsing metadata from document " + filePath);
                    // Every content control in the main body is checked, block or inline, and its
                    // value is the text of its content. If a tag appears more than once, the last
                    // match wins.
                    foreach (var sdt in wordDoc.MainDocumentPart.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.SdtElement>())
                    {
                        // Only the first properties element of the control and the first Tag
                        // inside it are looked at; a control without a Tag is skipped.
                        var tagElement = sdt.Elements<DocumentFormat.OpenXml.Wordprocessing.SdtProperties>().FirstOrDefault().Elements<DocumentFormat.OpenXml.Wordprocessing.Tag>().FirstOrDefault();
                        if (tagElement != null)
                        {
                            // Tags are compared lowercased, so TemplateDescription and
                            // templatedescription both match. Each tag is tested against every
                            // known name, but at most one can match.
                            if (tagElement.Val.ToString().ToLower() == "templatedescription")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                resultTemplateFile.Description = text.InnerText;
                            }
                            if (tagElement.Val.ToString().ToLower() == "templateimage")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                // The image path is resolved against an Images folder next to the
                                // template: templates/report.docx with the text logo.png gives
                                // templates/Images/logo.png, using the platform separator. Only
                                // the path is built; the file itself is not checked.
                                string imagePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), "Images", text.InnerText);
                                resultTemplateFile.ImageUri = imagePath;
                            }
                            if (tagElement.Val.ToString().ToLower() == "templateversion")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                resultTemplateFile.Version = text.InnerText;
                            }
                            if (tagElement.Val.ToString().ToLower() == "templateversionnews")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                resultTemplateFile.VersionNews = text.InnerText;
                            }
                            if (tagElement.Val.ToString().ToLower() == "templateauthor")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                resultTemplateFile.Author = text.InnerText;
                            }
                            if (tagElement.Val.ToString().ToLower() == "templateisfeatured")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                // Boolean.Parse accepts true or false in any letter case, with
                                // surrounding white space. Any other text throws, which sends the
                                // whole read to the catch block and discards the metadata read so
                                // far.
                                resultTemplateFile.IsFeatured = Boolean.Parse(text.InnerText);
                            }
                            if (tagElement.Val.ToString().ToLower() == "templateaddnewlineaftertablerowscontenttype")
                            {
                                var text = sdt.Elements().FirstOrDefault(e => e.LocalName == "sdtContent");
                                resultTemplateFile.AddNewLineAfterTableRowsContentType = Boolean.Parse(text.InnerText);
                            }
                        }
                    }
                }
                return resultTemplateFile;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                Log.log.Error(ex.InnerException);
                Log.log.Error(ex.ToString());
                // On failure callers get a TemplateFile instead of null. Its Author marks the
                // error and its Description holds the exception message, while FilePath, Version
                // and the other fields stay unset.
                return new TemplateFile()
                { Author = "Error reading template", 
                    Description = ex.Message, 
                    FileName = Path.GetFileNameWithoutExtension(filePath) };
            }
        }
    }
}
