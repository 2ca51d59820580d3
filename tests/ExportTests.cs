/*
 * Exercises the exporters: the console's SQLite and Excel outputs, the messages returned when the
 * target folder does not exist, and a Nessus file written from host-finding items and read back
 * through NessusParser. The round trips compare the parsed-back values with known ones rather than
 * comparing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrateZa;
using DrateZa.Output;
using DrateZa.Parsers;
using Xunit;

namespace JalvaTor.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// One three-host Nessus file shared by the first two tests; the static initializer creates
        /// it once, when the class is first used.
        /// </summary>
        private static readonly List<Tuple<string, Tools>> threeHosts = new List<Tuple<string, Tools>> { Tuple.Create(TestFiles.Nessus("10.1.0.1", "10.1.0.2", "10.1.0.3"), Tools.Nessus) };

        [Fact]
        public void TheConsoleSqliteExportHoldsOneRowPerFinding()
        {
            var consoleHandler = TestFiles.ReadWithConsole(threeHosts);

            var rows = TestFiles.ExportedRows(consoleHandler, "id, Host_ip, Plugin_name, Severity, Port, Cvss3_base_score");

            Assert.Equal(3, rows.Count);
            Assert.Equal(new object[] { 3L, "10.1.0.3", "Finding 2", "Medium", 1002L, 5.3 }, rows[2]);
        }

        [Fact]
        public void TheConsoleExcelExportReadsBackIntoTheSameHostsAndFindings()
        {
            var consoleHandler = TestFiles.ReadWithConsole(threeHosts);
            string target = Path.Combine(TestFiles.Folder(), "out.xlsx");

            consoleHandler.ConsoleExportToExcel(target);
            // Reading the workbook back through ExcelResultParser checks the export against an
            // importer rather than against cell positions.
            var hosts = new ExcelResultParser().ImportFile(target, out string error);

            Assert.Equal("", error);
            Assert.Equal(new[] { "10.1.0.1", "10.1.0.2", "10.1.0.3" }, hosts.Select(h => h.Host_ip));
            Vulnerability finding = hosts[2].Vulnerabilities.Single();
            // After the round trip the scores come back as decimal (5.3m, 4.3m) and
            // Severity_number as int, with Medium mapped to 2.
            Assert.Equal(new object[] { "host2", "Medium", 2, 1002, 5.3m, 4.3m, "scan.nessus", "Nessus", "Description 2" },
                new object[] { finding.Host_name, finding.Severity, finding.Severity_number, finding.Port, finding.Cvss3_base_score, finding.Cvss_base_score, finding.ReportName, finding.Source_tool, finding.Description });
        }

        [Fact]
        public void AnExportIntoAMissingFolderGivesTheFailureMessage()
        {
            string target = Path.Combine(TestFiles.Folder(), "missing", "out");
            var items = new List<HostVulnerabilityItem> { new HostVulnerabilityItem(new Host { Host_ip = "10.0.0.1" }, new Vulnerability()) };

            // Neither exporter throws for a missing folder; each one returns its message as a
            // string that starts with "An error occurred".
            Assert.StartsWith("An error occurred", new ExportToSqliteCreator().Export(target + ".sqlite", items));
            Assert.StartsWith("An error occurred", new ExcelDocumentCreator().CreateExcelDocument<string>(items, target + ".xlsx"));
        }

        [Fact]
        public void ANessusFileWrittenFromItemsReadsBackWithItsComplianceFields()
        {
            // A compliance scan with one finding, whose cm: elements carry the check name, result,
            // solution, reference and see-also values that the round trip must keep.
            string scan = TestFiles.Write("compliance.nessus", "<?xml version=\"1.0\" ?>\n<NessusClientData_v2>\n<Report name=\"r\">" +
                "<ReportHost name=\"srv\"><HostProperties><tag name=\"host-ip\">10.2.0.1</tag><tag name=\"system-type\">server</tag><tag name=\"operating-system\">Linux</tag></HostProperties>\n" +
                "<ReportItem port=\"0\" svc_name=\"general\" protocol=\"tcp\" severity=\"3\" pluginID=\"21156\" pluginName=\"Password policy\" pluginFamily=\"Policy Compliance\"><cvss3_base_score>7.5</cvss3_base_score>\n" +
                "<cm:compliance-check-name>Minimum password length</cm:compliance-check-name>\n<cm:compliance-result>FAILED</cm:compliance-result>\n<cm:compliance-solution>Set the minimum length to 14.</cm:compliance-solution>\n" +
                "<cm:compliance-reference>CIS|1.1.4</cm:compliance-reference>\n<cm:compliance-see-also>https://policy.example</cm:compliance-see-also>\n</ReportItem></ReportHost></Report></NessusClientData_v2>");
            Host host = new NessusParser().ImportFile(scan, out string scanError).Single();
            var items = host.Vulnerabilities.Select(v => new HostVulnerabilityItem(host, v)).ToList();
            string target = Path.Combine(TestFiles.Folder(), "out.nessus");

            // The writer runs inside UnderCommaLocale, yet 7.5m must read back afterwards, so the
            // score cannot be written with a comma separator.
            string message = TestFiles.UnderCommaLocale(() => new NessusFileFormatCreator().CreateNessusFileFormat(items, target));
            Host read = new NessusParser().ImportFile(target, out string error).Single();

            Assert.StartsWith("Data exported successfully", message);
            Assert.Equal(new[] { "srv", "10.2.0.1", "server", "Linux" }, new[] { read.Host_name, read.Host_ip, read.System_type, read.Operating_system });
            Vulnerability back = read.Vulnerabilities.Single();
            Assert.Equal(7.5m, back.Cvss3_base_score);
            // Nessus severity 3 in the source comes back as High with Severity_number 1, so the
            // number counts down as the severity rises.
            Assert.Equal(new object[] { "High", 1, "Password policy", "Minimum password length", "FAILED", "Set the minimum length to 14.", "CIS|1.1.4", "https://policy.example" },
                new object[] { back.Severity, back.Severity_number, back.Plugin_name, back.Compliance_check_name, back.Compliance_result, back.Compliance_solution, back.Compliance_reference, back.Compliance_see_also });
        }
    }
}
