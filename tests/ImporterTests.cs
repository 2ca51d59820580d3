/*
 * Feeds small hand-written scans from seven tools into their parsers, either directly or through
 * the console read and SQLite export, and checks the hosts, ports, severities and text each one
 * yields. Across the tests, severity names pair with fixed numbers: Critical 0, High 1, Medium 2,
 * Low 3, Informational 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateZa;
using DrateZa.Parsers;
using Xunit;

namespace JalvaTor.Tests
{
    public class ImporterTests
    {
        /// <summary>
        /// Each row is indexed 0 ip, 1 name, 2 port, 3 protocol, 4 severity, 5 severity number, 6
        /// source tool; integer columns come back as long.
        /// </summary>
        private static List<object[]> readWithConsole(string file, Tools tool)
        {
            var consoleHandler = TestFiles.ReadWithConsole(new List<Tuple<string, Tools>> { Tuple.Create(file, tool) });
            return TestFiles.ExportedRows(consoleHandler, "Host_ip, Host_name, Port, Protocol, Severity, Severity_number, Source_tool");
        }

        [Fact]
        public void NmapOpenPortsBecomeInformationalFindingsOfHostsThatAreUp()
        {
            string file = TestFiles.Write("scan.xml", @"<?xml version=""1.0""?>
<nmaprun scanner=""nmap"" start=""1700000000"">
<host starttime=""1700000000"" endtime=""1700000100""><status state=""up""/>
<address addr=""192.0.2.5"" addrtype=""ipv4""/><address addr=""00:11:22:33:44:55"" addrtype=""mac""/>
<hostnames><hostname name=""gw.example"" type=""PTR""/></hostnames>
<ports><port protocol=""tcp"" portid=""22""><state state=""open""/><service name=""ssh"" product=""OpenSSH"" version=""9.6""/></port>
<port protocol=""tcp"" portid=""23""><state state=""closed""/><service name=""telnet""/></port>
<port protocol=""udp"" portid=""53""><state state=""open|filtered""/><service name=""domain""/></port></ports>
<os><osmatch name=""Linux 5.X"" accuracy=""98""><osclass type=""router""/></osmatch></os></host>
<host><status state=""down""/><address addr=""192.0.2.6"" addrtype=""ipv4""/></host>
</nmaprun>");

            var rows = readWithConsole(file, Tools.Nmap);

            Assert.Equal(2, rows.Count);
            // The IPv4 address is used rather than the MAC address, and the PTR hostname becomes
            // the host name.
            Assert.All(rows, r => Assert.Equal(new object[] { "192.0.2.5", "gw.example" }, r.Take(2)));
            // Each open port becomes an Informational finding, number 4, tagged Nmap.
            Assert.Equal(new object[] { 22L, "tcp", "Informational", 4L, "Nmap" }, rows[0].Skip(2));
            Assert.Equal(new object[] { 53L, "udp" }, rows[1].Skip(2).Take(2));
        }

        [Fact]
        public void BurpIssuesGroupByHostAddressWithBurpSeverities()
        {
            string file = TestFiles.Write("burp.xml", @"<?xml version=""1.0""?>
<issues burpVersion=""2024.1"">
<issue><serialNumber>1</serialNumber><type>2097920</type><name>Cross-site scripting (reflected)</name>
<host ip=""198.51.100.7"">https://shop.example</host><path>/search</path><location>/search [q parameter]</location>
<severity>High</severity><confidence>Certain</confidence><issueBackground>&lt;p&gt;Reflected &amp;amp; dangerous&lt;/p&gt;</issueBackground>
<requestresponse><request base64=""true"">R0VUIC9zZWFyY2ggSFRUUC8xLjE=</request><response base64=""false"">HTTP/1.1 200 OK</response></requestresponse></issue>
<issue><serialNumber>2</serialNumber><type>5245344</type><name>Frameable response</name>
<host ip=""198.51.100.7"">https://shop.example</host><path>/</path><location>/</location><severity>Information</severity><confidence>Firm</confidence></issue>
<issue><serialNumber>3</serialNumber><type>5244416</type><name>Cookie without HttpOnly flag set</name>
<host ip=""198.51.100.8"">http://blog.example</host><path>/</path><location>/</location><severity>Low</severity><confidence>Firm</confidence></issue>
</issues>");

            var rows = readWithConsole(file, Tools.Burp);

            // Issues group by the ip attribute, the host name is the full URL, https gives port
            // 443, and High maps to 1.
            Assert.Equal(new object[] { "198.51.100.7", "https://shop.example", 443L, "tcp", "High", 1L, "Burp" }, rows[0]);
            // Burp's Information severity is renamed Informational, number 4.
            Assert.Equal(new object[] { "198.51.100.7", "Informational", 4L }, new[] { rows[1][0], rows[1][4], rows[1][5] });
            // The http URL gives port 80.
            Assert.Equal(new object[] { "198.51.100.8", 80L, "Low", 3L }, new[] { rows[2][0], rows[2][2], rows[2][4], rows[2][5] });
            // Parsed again directly to reach fields outside the seven exported columns.
            var xss = new BurpParser().ImportFile(file, out string error).First().Vulnerabilities.First();
            // The request marked base64 comes back decoded; the escaped background loses its
            // paragraph tags, and its remaining entity becomes a plain ampersand.
            Assert.Equal("GET /search HTTP/1.1", xss.Request);
            Assert.Equal("Reflected & dangerous", xss.IssueBackground);
        }

        [Fact]
        public void BurpLeavesOutTheSeveritiesThatAreNotIncluded()
        {
            string file = TestFiles.Write("burp.xml", @"<issues>
<issue><name>A</name><host ip=""198.51.100.7"">https://a.example</host><severity>High</severity></issue>
<issue><name>B</name><host ip=""198.51.100.7"">https://a.example</host><severity>Low</severity></issue>
</issues>");

            // Only the second of the five severity flags is false, and the test expects that to
            // drop the Low issue B and keep the High issue A.
            var hosts = new BurpParser().ImportFile(file, out string error, true, false, true, true, true);

            Assert.Equal(new[] { "A" }, hosts.Single().Vulnerabilities.Select(v => v.Name));
        }

        /// <summary>
        /// Results sit under a nested report element and cover a scored result, a score that
        /// outranks its threat, a Log entry at 0.0 and one with no severity element; the host block
        /// supplies the OS.
        /// </summary>
        private const string openVasReport = @"<?xml version=""1.0""?>
<report id=""outer""><report id=""inner"">
<results>
<result><name>SSH weak ciphers</name><host>203.0.113.4<hostname>files.example</hostname></host><port>22/tcp</port>
<nvt oid=""1.3.6.1.4.1.25623.1.0.105611""><name>SSH weak ciphers</name><family>General</family>
<tags>cvss_base_vector=AV:N/AC:M/Au:N/C:P/I:N/A:N|summary=Weak ciphers are offered.|insight=Old algorithms.</tags>
<solution type=""VendorFix"">Disable the weak ciphers.</solution><refs><ref type=""cve"" id=""CVE-2008-5161""/><ref type=""url"" id=""https://ciphers.example""/></refs></nvt>
<threat>Medium</threat><severity>4.3</severity><description>Offered: arcfour</description></result>
<result><name>Unsupported OS</name><host>203.0.113.4</host><port>general/tcp</port><nvt oid=""1.2""><name>Unsupported OS</name></nvt><threat>High</threat><severity>10.0</severity></result>
<result><name>OS detection</name><host>203.0.113.9</host><port>general/tcp</port><nvt oid=""1.3""><name>OS detection</name></nvt><threat>Log</threat><severity>0.0</severity></result>
<result><name>Old report entry</name><host>203.0.113.9</host><port>80/tcp</port><nvt oid=""1.4""><name>Old</name></nvt><threat>Low</threat></result>
</results>
<host><ip>203.0.113.4</ip><start>2026-01-12T10:00:00Z</start><end>2026-01-12T10:30:00Z</end><detail><name>best_os_txt</name><value>Debian 12</value></detail></host>
</report></report>";

        [Fact]
        public void OpenVasResultsTakeTheirSeverityFromTheScoreOrElseTheThreat()
        {
            var rows = readWithConsole(TestFiles.Write("openvas.xml", openVasReport), Tools.OpenVAS);

            // A score of 4.3 gives Medium, 2; the host name comes from the hostname element inside
            // host, and 22/tcp splits into port and protocol.
            Assert.Equal(new object[] { "203.0.113.4", "files.example", 22L, "tcp", "Medium", 2L, "OpenVAS" }, rows[0]);
            // general/tcp has no number, so the port is 0; the score 10.0 gives Critical, 0,
            // although the threat says High.
            Assert.Equal(new object[] { 0L, "Critical", 0L }, new[] { rows[1][2], rows[1][4], rows[1][5] });
            // A Log threat scored 0.0 comes out Informational, 4.
            Assert.Equal(new object[] { "203.0.113.9", "Informational", 4L }, new[] { rows[2][0], rows[2][4], rows[2][5] });
            // Without a severity element the threat Low is used, giving 3.
            Assert.Equal(new object[] { "Low", 3L }, new[] { rows[3][4], rows[3][5] });
        }

        [Fact]
        public void GreenboneMspReadsTheReportFormatWithItsNvtDetails()
        {
            var hosts = new GreenboneMspParser().ImportFile(TestFiles.Write("msp.xml", openVasReport), out string error, true, true, true, true, true);

            Assert.Equal("", error);
            Host host = hosts.First();
            // The OS comes from the best_os_txt detail.
            Assert.Equal("Debian 12", host.Operating_system);
            Vulnerability ssh = host.Vulnerabilities.First();
            // Plugin_id is the nvt oid, and the cve and url refs fill Cve_numbers and See_also.
            // The result description becomes Plugin_output, and the vector is the cvss_base_vector
            // entry of the pipe-separated tags.
            Assert.Equal(new[] { "Greenbone MSP", "1.3.6.1.4.1.25623.1.0.105611", "CVE-2008-5161", "https://ciphers.example", "Disable the weak ciphers.", "Offered: arcfour", "AV:N/AC:M/Au:N/C:P/I:N/A:N" },
                new[] { ssh.Source_tool, ssh.Plugin_id, ssh.Cve_numbers, ssh.See_also, ssh.Solution, ssh.Plugin_output, ssh.Cvss_vector });
            Assert.Equal(4.3m, ssh.Cvss_base_score);
        }

        [Fact]
        public void OwaspZapAlertsBecomeFindingsOfTheSiteHost()
        {
            string file = TestFiles.Write("zap.xml", @"<?xml version=""1.0""?>
<OWASPZAPReport programName=""OWASP ZAP"" version=""2.14.0"">
<site name=""https://app.example"" host=""app.example"" port=""443"" ssl=""true""><alerts>
<alertitem><pluginid>10038</pluginid><name>Content Security Policy Header Not Set</name><riskcode>2</riskcode><confidencedesc>High</confidencedesc>
<desc>&lt;p&gt;No CSP header.&lt;/p&gt;</desc><instances><instance><uri>https://app.example/</uri><method>GET</method></instance></instances>
<solution>&lt;p&gt;Set the header.&lt;/p&gt;</solution><cweid>693</cweid><wascid>15</wascid></alertitem>
<alertitem><pluginid>10096</pluginid><name>Timestamp Disclosure</name><riskcode>0</riskcode></alertitem>
</alerts></site>
</OWASPZAPReport>");

            var hosts = new OwaspZapParser().ImportFile(file, out string error);

            Assert.Equal("", error);
            Host host = Assert.Single(hosts);
            Assert.Equal("app.example", host.Host_name);
            // riskcode 2 maps to Medium, 2, and riskcode 0 maps to Informational, 4; both alerts
            // fall under the one host named by the site's host attribute.
            Assert.Equal(new[] { "Medium:2", "Informational:4" }, host.Vulnerabilities.Select(v => v.Severity + ":" + v.Severity_number));
            Vulnerability csp = host.Vulnerabilities[0];
            // Paragraph tags are stripped from the description and the solution, and the plugin
            // output joins the instance's method and URI.
            Assert.Equal(new object[] { 443, "https", "No CSP header.", "Set the header.", "GET https://app.example/", "OWASP ZAP" },
                new object[] { csp.Port, csp.Service_name, csp.Description, csp.Solution, csp.Plugin_output, csp.Source_tool });
        }

        [Fact]
        public void NcatsRowsGroupByAddressAndReadTheirScoreWithADotInAnyLocale()
        {
            string file = TestFiles.Write("ncats.csv", "owner,unused,ip,port,severity,first,last,age,cvss,cve,name,description,solution,source,plugin\n" +
                "ACME,,192.0.2.30,443,3,2026-01-01,2026-02-01,31,7.5,CVE-2024-0001,TLS issue,\"Old TLS, still on\",Upgrade,scanner,10001\n" +
                "ACME,,192.0.2.30,22,0,2026-01-01,2026-02-01,31,,,SSH seen,Banner,None,scanner,10002\n" +
                "ACME,,192.0.2.31,80,4,2026-01-01,2026-02-01,31,10.0,,HTTP,Bad,Fix,scanner,10003\n");

            // Inside UnderCommaLocale, 7.5 and 10.0 must still parse, so scores are read
            // independently of the culture.
            var hosts = TestFiles.UnderCommaLocale(() => new NcatsParser().ImportFile(file, out string error));

            Assert.Equal(new[] { "192.0.2.30", "192.0.2.31" }, hosts.Select(h => h.Host_ip));
            // Severity 3 maps to High, 1, and 0 maps to Informational, 4; the empty score becomes
            // 0, and the quoted description keeps its comma. InvariantCulture keeps the expected
            // string independent of the runner's locale.
            Assert.Equal(new[] { "High:1:7.5:Old TLS, still on", "Informational:4:0:Banner" },
                hosts[0].Vulnerabilities.Select(v => v.Severity + ":" + v.Severity_number + ":" + v.Cvss_base_score.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + v.Description));
        }

        [Fact]
        public void NexposeFindingsTakeTheirDefinitionWithItsScoreInAnyLocaleAndAServiceWithoutTestsIsInformational()
        {
            string file = TestFiles.Write("nexpose.xml", @"<NexposeReport version=""2.0""><nodes>
<node address=""192.0.2.40""><names><name>web.example</name></names><endpoints>
<endpoint protocol=""tcp"" port=""443""><services><service name=""HTTPS""><tests><test id=""ssl-weak-ciphers"">Offered: RC4</test></tests></service></services></endpoint>
<endpoint protocol=""tcp"" port=""22""><services><service name=""SSH""/></services></endpoint></endpoints></node></nodes>
<VulnerabilityDefinitions><vulnerability id=""ssl-weak-ciphers"" title=""Weak SSL ciphers"" severity=""5"" cvssScore=""7.5""><description>Old ciphers.</description><solution>Disable them.</solution></vulnerability></VulnerabilityDefinitions></NexposeReport>");

            var hosts = TestFiles.UnderCommaLocale(() => new NexposeParser().ImportFile(file, out string error));

            Host host = Assert.Single(hosts);
            // The node address becomes Host_ip and its name element becomes Fqdn.
            Assert.Equal(new[] { "192.0.2.40", "web.example" }, new[] { host.Host_ip, host.Fqdn });
            // The tested endpoint takes its title, score and severity (5 gives High) from its
            // definition, with the test text as Synopsis. The untested SSH endpoint becomes an
            // Informational finding scored 0, with a generated name and a synopsis naming the port
            // and protocol.
            Assert.Equal(new[] { "443:High:7.5:Weak SSL ciphers:Offered: RC4", "22:Informational:0:SSH detection:Port 22/tcp was found to be open" },
                host.Vulnerabilities.Select(v => v.Port + ":" + v.Severity + ":" + v.Cvss_base_score.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + v.Plugin_name + ":" + v.Synopsis));
        }

        [Fact]
        public void EachParserGivesAMessageForAFileOfAnotherFormat()
        {
            // Well-formed XML that matches none of the formats.
            string file = TestFiles.Write("other.xml", "<something/>");

            new NmapParser().ImportFile(file, out string nmapError);
            new OwaspZapParser().ImportFile(file, out string zapError);
            new BurpParser().ImportFile(file, out string burpError);
            new OpenVasParser().ImportFile(file, out string openVasError);

            // The return values are ignored; each parser must report the foreign format through
            // its error text.
            Assert.All(new[] { nmapError, zapError, burpError, openVasError }, e => Assert.Contains("is not", e));
        }
    }
}
