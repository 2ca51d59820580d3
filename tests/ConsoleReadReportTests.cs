/*
 * Checks the console import path: how many hosts survive without a licence, how the IP filter
 * narrows them, and how bad input files are reported while good hosts still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrateZa;
using Xunit;

namespace JalvaTor.Tests
{
    public class ConsoleReadReportTests
    {
        private static readonly string[] sevenHosts = { "10.0.0.1", "10.0.0.2", "10.0.0.3", "10.0.0.4", "10.0.0.5", "10.0.0.6", "10.0.0.7" };

        [Theory]
        [InlineData("", "10.0.0.1 10.0.0.2 10.0.0.3 10.0.0.4 10.0.0.5")]
        [InlineData("10.0.0.2,10.0.0.4,10.0.0.6", "10.0.0.2 10.0.0.4")]
        [InlineData("10.0.0.3:10.0.0.7", "10.0.0.3 10.0.0.4 10.0.0.5")]
        public void WithoutLicenceFiveHostsAreKeptAndTheIpFilterKeepsTheMatchingOnes(string ipFilter, string expectedAddresses)
        {
            var files = new List<Tuple<string, Tools>> { Tuple.Create(TestFiles.Nessus(sevenHosts), Tools.Nessus) };

            var consoleHandler = TestFiles.ReadWithConsole(files, ipFilter);

            var addresses = TestFiles.ExportedRows(consoleHandler, "Host_ip").Select(r => (string)r[0]);
            Assert.Equal(expectedAddresses.Split(' '), addresses);
        }

        [Fact]
        public void AFileOfAnotherFormatOrAMissingFileIsReportedAndAHostThatCannotBeReadIsLeftOut()
        {
            string notNessus = TestFiles.Write("notes.txt", "plain text\nnot a scan\n");
            string missing = Path.Combine(TestFiles.Folder(), "missing.nessus");
            string scan = TestFiles.Nessus("10.0.0.9");
            File.WriteAllText(scan, File.ReadAllText(scan).Replace("<Report name=\"r\">", "<Report name=\"r\"><ReportHost name=\"no properties\"/>"));
            var files = new List<Tuple<string, Tools>> { Tuple.Create(notNessus, Tools.Nessus), Tuple.Create(missing, Tools.Nessus), Tuple.Create(scan, Tools.Nessus) };
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured to check the messages; the finally block restores the
            // original writer so later tests do not keep writing into this StringWriter.
            Console.SetOut(output);
            try
            {
                var consoleHandler = TestFiles.ReadWithConsole(files);

                Assert.Contains("not a Nessus v2 file", output.ToString());
                Assert.Contains("Could not find file", output.ToString());
                Assert.Contains("Identified 1 hosts.", output.ToString());
                Assert.Equal(new[] { "10.0.0.9" }, TestFiles.ExportedRows(consoleHandler, "Host_ip").Select(r => (string)r[0]));
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
