/*
 * Tests the SQLite query helpers behind the report templates, the chart updater, console report
 * failure and the reading of template information. database() parses a four-host Nessus file from
 * TestFiles, adds a second finding to host0 and opens an in-memory database with the table
 * structure and a prepared insert. Each query helper is handed the item list, and the narrowed
 * COUNT test shows that a query sees only the items it is given. The document tests work on copies
 * of the shipped template, so the template itself is never changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DrateZa;
using DrateZa.Database;
using DrateZa.Helpers;
using DrateZa.Parsers;
using OpenXmlPowerTools;
using Xunit;

namespace JalvaTor.Tests
{
    public class WordReportTests
    {
        private static readonly string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "TemplateSqlReportExample.docx");

        /// <summary>
        /// The report database as the report page makes it, over the items of a parsed file with
        /// hosts host0 to host3; host3's name has a quote in it.
        /// </summary>
        private static SqliteDatabaseHandler database(out List<HostVulnerabilityItem> items)
        {
            var hosts = new NessusParser().ImportFile(TestFiles.Nessus("10.3.0.1", "10.3.0.2", "10.3.0.3", "10.3.0.4"), out string error);
            // The quote in "o'brien" tests SQL quoting: the repeat clause for this host must come
            // out as 'o''brien'.
            hosts[3].Host_name = "o'brien";
            items = hosts.SelectMany(h => h.Vulnerabilities.Select(v => new HostVulnerabilityItem(h, v))).ToList();
            // host0 gets a second finding with Severity_number 1 and no port, which gives the
            // repeat and table tests one row that the parsed findings cannot supply.
            items.Add(new HostVulnerabilityItem(hosts[0], new Vulnerability { Plugin_name = "Second finding", Severity = "High", Severity_number = 1 }));
            SqliteDatabaseHandler databaseHandler = new SqliteDatabaseHandler();
            databaseHandler.Connect("Data Source=:memory:;Version=3");
            Assert.True(databaseHandler.CreateTableStructure());
            databaseHandler.CreateInsertCommandPrepare();
            return databaseHandler;
        }

        [Fact]
        public void ARepeatGivesOneWhereClauseForEachValueAndEachSelectsThatValuesRows()
        {
            var databaseHandler = database(out var items);
            string selector = "SELECT DISTINCT Host_name FROM queryTable WHERE Severity_number < 4 ORDER BY Host_name DESC";

            // The selector is split into the repeating column (Host_name) and the tail after it,
            // which still holds the severity condition and the ordering.
            databaseHandler.GetColumnNameFromQuery(selector, out string columnName, out string queryTail);
            var clauses = databaseHandler.GetRepeatingWhereClauseHost(selector, columnName, items);
            var rowsOfFirst = databaseHandler.GetHostVulnerabilityItems("SELECT * FROM queryTable WHERE " + columnName + "=" + clauses[0], items);
            // Adding the tail to host0's clause keeps only its added finding, so host0's parsed
            // finding fails Severity_number < 4.
            var repeat2Rows = databaseHandler.GetHostVulnerabilityItems("SELECT * FROM queryTable WHERE " + columnName + "=" + clauses[3] + " AND " + queryTail, items).ToList();

            Assert.Equal("Host_name", columnName);
            // One clause per distinct host, quoted for SQL and sorted by the selector's ORDER BY
            // Host_name DESC, so host0 comes last at index 3.
            Assert.Equal(new[] { "'o''brien'", "'host2'", "'host1'", "'host0'" }, clauses);
            Assert.Equal("o'brien", rowsOfFirst.Single().Host_name);
            Assert.Equal(new[] { "Second finding" }, repeat2Rows.Select(r => r.Plugin_name));
            Assert.Equal(1, repeat2Rows[0].Severity_number);
        }

        [Fact]
        public void ReadOneGivesTheFirstValueOrNothingWithoutARow()
        {
            var databaseHandler = database(out var items);

            Assert.Equal("10.3.0.2", databaseHandler.ReadOne("SELECT Host_ip FROM queryTable WHERE Port = 1001", items));
            // A query that returns no row gives "", as does a column that the Nessus file never
            // filled.
            Assert.Equal("", databaseHandler.ReadOne("SELECT Host_ip FROM queryTable WHERE Port = 9999", items));
            Assert.Equal("", databaseHandler.ReadOne("SELECT Plugin_output FROM queryTable", items));
        }

        [Fact]
        public void AQueryResultKeepsItsColumnNamesAndRunsOverTheItemsItIsHanded()
        {
            var databaseHandler = database(out var items);

            var all = databaseHandler.GetSqlQueryResults("SELECT Host_name AS host, COUNT(*) AS findings FROM queryTable GROUP BY Host_name ORDER BY Host_name", items);
            // Only two items are handed in, and COUNT(*) returns 2: the table holds just the items
            // passed to this call.
            var narrowed = databaseHandler.GetSqlQueryResults("SELECT COUNT(*) AS findings FROM queryTable", items.Take(2).ToList());

            Assert.Equal(new[] { "host", "findings" }, all.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // host0 has two rows, the parsed finding and the added one. SQLite gives COUNT as a
            // 64-bit integer, hence 2L.
            Assert.Equal(new object[] { "host0", 2L }, all.Rows[0].ItemArray);
            Assert.Equal(2L, narrowed.Rows[0][0]);
        }

        [Fact]
        public void AVulnerabilityTableSelectsEachRowByIdWithTheQueryTail()
        {
            var databaseHandler = database(out var items);
            string selector = "SELECT Plugin_name FROM queryTable WHERE Severity_number <= 2 ORDER BY Port DESC";

            // Severity_number <= 2 matches Finding 2, Finding 3 and the added finding, so there
            // are 3 rows.
            int rowCount = databaseHandler.GetHostVulnerabilityItems(selector, items).Count;
            var clauses = databaseHandler.GetRepeatingWhereClauseVulnerability(selector, "Plugin_name", items);
            databaseHandler.GetSqlQueryTail(selector, out string tail);
            // Each id clause selects a single row, and ReadOne takes Plugin_name from that row.
            // The tail keeps ORDER BY Port DESC, so the cells are in the order of ports 1003 and
            // 1002, then the added finding, which has no port.
            var cells = clauses.Select(c => databaseHandler.ReadOne("SELECT Plugin_name FROM queryTable", databaseHandler.GetHostVulnerabilityItems("SELECT * FROM queryTable WHERE id =" + c + " " + tail, items)));

            Assert.Equal(3, rowCount);
            Assert.Equal("ORDER BY Port DESC", tail);
            Assert.Equal(new[] { "Finding 3", "Finding 2", "Second finding" }, cells);
        }

        [Fact]
        public void TheChartUpdaterWritesTheSeriesIntoTheTemplatesChart()
        {
            string copy = Path.Combine(TestFiles.Folder(), "chart.docx");
            // The chart is written into a copy so the template in the build output stays unchanged
            // for the other tests.
            File.Copy(template, copy);
            ChartData chartData = new ChartData { SeriesNames = new[] { "Findings by severity" }, CategoryNames = new[] { "Critical", "High", "Medium" }, Values = new[] { new double[] { 1, 2, 3.5 } } };

            using (WordprocessingDocument document = WordprocessingDocument.Open(copy, true))
            {
                // Single requires the template to have exactly one chart part. Disposing the
                // document at the end of the using block saves the changes.
                ChartUpdater.UpdateChart(document.MainDocumentPart.ChartParts.Single(), chartData);
            }
            XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
            // The copy is opened again read-only, so the asserts read what was saved and not the
            // in-memory part.
            using (WordprocessingDocument document = WordprocessingDocument.Open(copy, false))
            {
                XDocument chartXml = XDocument.Load(document.MainDocumentPart.ChartParts.Single().GetStream());
                XElement series = chartXml.Descendants(c + "ser").Single();
                Assert.Equal("Findings by severity", series.Element(c + "tx").Value);
                Assert.Equal(new[] { "Critical", "High", "Medium" }, series.Element(c + "cat").Descendants(c + "v").Select(v => v.Value));
                Assert.Equal(new[] { "1", "2", "3.5" }, series.Element(c + "val").Descendants(c + "v").Select(v => v.Value));
            }
        }

        [Fact]
        public void TheConsoleSaysSoWhenNoDocumentWasWritten()
        {
            string brokenTemplate = Path.Combine(TestFiles.Folder(), "NoSettings.docx");
            File.Copy(template, brokenTemplate);
            using (WordprocessingDocument document = WordprocessingDocument.Open(brokenTemplate, true))
            {
                // Removing the settings part makes report creation fail, which is the case this
                // test needs.
                document.MainDocumentPart.DeletePart(document.MainDocumentPart.DocumentSettingsPart);
            }
            var consoleHandler = TestFiles.ReadWithConsole(new List<Tuple<string, Tools>> { Tuple.Create(TestFiles.Nessus("10.4.0.1"), Tools.Nessus) });
            string target = Path.Combine(TestFiles.Folder(), "report.docx");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console.Out is process-wide. The assembly turns off parallel test runs, so no other
            // test writes into this buffer, and finally restores the old writer even if the call
            // throws.
            Console.SetOut(output);
            try
            {
                consoleHandler.ConsoleCreateWordReport(brokenTemplate, target);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Creation of Word document failed.", output.ToString());
            // On failure the console prints the message and leaves no file at the target path.
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void TheShippedTemplateNamesItsDescriptionVersionAndAuthorAndLeavesTheNewLineToTheUser()
        {
            TemplateFile templateFile = new TemplateInfoParser().ReadTemplateInfo(template);

            Assert.Equal("TemplateSqlReportExample", templateFile.FileName);
            Assert.StartsWith("Example report", templateFile.Description);
            Assert.Equal(new[] { "1.0", "MeldeVex" }, new[] { templateFile.Version, templateFile.Author });
            Assert.True(templateFile.AddNewLineAfterTableRowsContentType);
        }

        [Fact]
        public void TemplateInformationIsReadFromAnInlineContentControlToo()
        {
            string copy = Path.Combine(TestFiles.Folder(), "Inline.docx");
            File.Copy(template, copy);
            using (WordprocessingDocument document = WordprocessingDocument.Open(copy, true))
            {
                Body body = document.MainDocumentPart.Document.Body;
                // A run-level content control is added in its own paragraph. It goes before the
                // body's section properties, which must stay the body's last element in a Word
                // document.
                body.InsertBefore(new Paragraph(new SdtRun(new SdtProperties(new Tag { Val = "templateversionnews" }), new SdtContentRun(new Run(new Text("Inline news"))))), body.Elements<SectionProperties>().First());
            }

            TemplateFile templateFile = new TemplateInfoParser().ReadTemplateInfo(copy);

            // The news comes from the new inline control, while Author is still read from the
            // template's existing controls.
            Assert.Equal(new[] { "Inline news", "MeldeVex" }, new[] { templateFile.VersionNews, templateFile.Author });
        }
    }
}
