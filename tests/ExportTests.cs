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
            var hosts = new ExcelResultParser().ImportFile(target, out string error);

            Assert.Equal("", error);
            Assert.Equal(new[] { "10.1.0.1", "10.1.0.2", "10.1.0.3" }, hosts.Select(h => h.Host_ip));
            Vulnerability finding = hosts[2].Vulnerabilities.Single();
            Assert.Equal(new object[] { "host2", "Medium", 2, 1002, 5.3m, 4.3m, "scan.nessus", "Nessus", "Description 2" },
                new object[] { finding.Host_name, finding.Severity, finding.Severity_number, finding.Port, finding.Cvss3_base_score, finding.Cvss_base_score, finding.ReportName, finding.Source_tool, finding.Description });
        }

        [Fact]
        public void AnExportIntoAMissingFolderGivesTheFailureMessage()
        {
            string target = Path.Combine(TestFiles.Folder(), "missing", "out");
            var items = new List<HostVulnerabilityItem> { new HostVulnerabilityItem(new Host { Host_ip = "10.0.0.1" }, new Vulnerability()) };

            Assert.StartsWith("An error occurred", new ExportToSqliteCreator().Export(target + ".sqlite", items));
            Assert.StartsWith("An error occurred", new ExcelDocumentCreator().CreateExcelDocument<string>(items, target + ".xlsx"));
        }

        [Fact]
        public void ANessusFileWrittenFromItemsReadsBackWithItsComplianceFields()
        {
            Host host = new Host { Host_name = "srv", Host_ip = "10.2.0.1", System_type = "server", Operating_system = "Linux", Netbios = "SRV", Mac_address = "", Fqdn = "srv.example", Host_scan_started = "start", Host_scan_ended = "end" };
            Vulnerability vulnerability = new Vulnerability
            {
                Port = 0, Service_name = "general", Protocol = "tcp", Severity = "High", Severity_number = 1, Plugin_id = "21156", Plugin_name = "Password policy", Plugin_family = "Policy Compliance",
                Cvss3_base_score = 7.5m, Cve_numbers = "", Osvdb_numbers = "", Bid_numbers = "", Compliance_check_name = "Minimum password length", Compliance_result = "FAILED",
                Compliance_solution = "Set the minimum length to 14.", Compliance_reference = "CIS|1.1.4", Compliance_see_also = "https://policy.example"
            };
            string target = Path.Combine(TestFiles.Folder(), "out.nessus");

            string message = new NessusFileFormatCreator().CreateNessusFileFormat(new List<HostVulnerabilityItem> { new HostVulnerabilityItem(host, vulnerability) }, target);
            Host read = new NessusParser().ImportFile(target, out string error).Single();

            Assert.StartsWith("Data exported successfully", message);
            Assert.Equal(new[] { "srv", "10.2.0.1", "server", "Linux" }, new[] { read.Host_name, read.Host_ip, read.System_type, read.Operating_system });
            Vulnerability back = read.Vulnerabilities.Single();
            Assert.Equal(new object[] { "High", 1, "Password policy", "Minimum password length", "FAILED", "Set the minimum length to 14.", "CIS|1.1.4", "https://policy.example" },
                new object[] { back.Severity, back.Severity_number, back.Plugin_name, back.Compliance_check_name, back.Compliance_result, back.Compliance_solution, back.Compliance_reference, back.Compliance_see_also });
        }
    }
}
