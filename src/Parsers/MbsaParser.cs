/*
 * Reads an XML security scan report and turns each SecScan element into a Host, and each of its
 * Check children into a Vulnerability added through AddMbsaVulnerability. The numeric Grade
 * becomes a severity label, and the Type and Cat codes become a plugin family text. A Synopsis
 * line is then built from the name, family and severity. Any exception is logged, its full text is
 * put in errorMessage, and null is returned instead of a partial list. The private helpers group
 * comma-split rows by IP address: readRow builds each finding with createVulnerability and makes a
 * new host with createHost when no host has that IP.
 */
using Microsoft.VisualBasic.FileIO;
using DrateZa.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace DrateZa.Parsers
{
    /// <summary>
    /// The parser holds no fields, so each call starts from an empty collection and one instance
    /// can import several files in turn.
    /// </summary>
    public class MbsaParser
    {
        /// <summary>
        /// On success it returns one Host per SecScan element, in document order, and errorMessage
        /// stays empty. On failure it returns null and errorMessage holds the exception text.
        /// </summary>
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage)
        {
            errorMessage = "";
            ObservableCollection<Host> hosts = new ObservableCollection<Host>();
            try
            {
                // The whole file is loaded into memory here. A missing file or malformed XML
                // throws, and the catch below handles it.
                System.Xml.Linq.XDocument sourceDoc = System.Xml.Linq.XDocument.Load(filePathToLoad);
                // Only the file name, without its directory, is stored as ReportName on every
                // vulnerability of this import.
                string reportName = System.IO.Path.GetFileName(filePathToLoad);
               

                // Descendants matches SecScan at any depth, so a report holding several scanned
                // machines yields one host per machine.
                var computers = from host in sourceDoc.Descendants("SecScan") select host;
                // Materialising the query evaluates it once before the loop, rather than each time
                // the sequence is enumerated.
                computers = computers.ToList();
                foreach (var computer in computers)
                {

                    Host host = new Host();
                    

                    if (computer.Attribute("Machine") != null)
                    {
                        host.Host_name = computer.Attribute("Machine").Value;
                    }
                    // The report gives a single Date per machine, so the start, end and both ISO
                    // fields all receive the same raw text, unconverted.
                    if (computer.Attribute("Date") != null)
                    {
                        host.Host_scan_started = computer.Attribute("Date").Value;
                        host.Host_scan_started_iso = computer.Attribute("Date").Value;
                        host.Host_scan_ended_iso = computer.Attribute("Date").Value;
                        host.Host_scan_ended = computer.Attribute("Date").Value;
                    }
                    if (computer.Attribute("IP") != null)
                    {

                        host.Host_ip = computer.Attribute("IP").Value;
                    }
                    // Only direct Check children of this SecScan are read. A machine with none is
                    // still added, with no vulnerabilities.
                    var scanItems = computer.Elements("Check");
                    {
                        foreach (var scanItem in scanItems)
                        {
                            Vulnerability vulnerability = new Vulnerability();
                            vulnerability.ReportName = reportName;


                            if (scanItem.Attribute("ID") != null)
                            {

                                vulnerability.Plugin_id = scanItem.Attribute("ID").Value;
                            }


                            if (scanItem.Attribute("Name") != null)
                            {

                                vulnerability.Plugin_name = scanItem.Attribute("Name").Value;
                            }

                            if (scanItem.Element("Advice") != null)
                            {

                                vulnerability.Solution = scanItem.Element("Advice").Value;
                            }
                            if (scanItem.Element("Detail") != null)
                            {
                                vulnerability.Plugin_output = scanItem.Element("Detail").Value;
                            }



                            if (scanItem.Attribute("Grade") != null)
                            {

                                // Convert.ToInt32 throws on non-numeric Grade text, which aborts
                                // the whole import through the catch. Grades outside 1 to 8 keep
                                // their number but get no Severity label from this chain.
                                vulnerability.Severity_number = Convert.ToInt32(scanItem.Attribute("Grade").Value);

                                // Unable to scan = 1
                                if (vulnerability.Severity_number == 1)
                                {
                                    vulnerability.Severity = "Unable to scan";
                                }
                                // check failed (critical)=2
                                else if (vulnerability.Severity_number == 2)
                                {
                                    vulnerability.Severity = "Check failed (critical)";
                                }
                                // check failed (non-critical)=3
                                else if (vulnerability.Severity_number == 3)
                                {
                                    vulnerability.Severity = "Check failed (non-critical)";
                                }
                                // best practice=4	
                                else if (vulnerability.Severity_number == 4)
                                {
                                    vulnerability.Severity = "Best practise";
                                }
                                // passed = 5
                                else if (vulnerability.Severity_number == 5)
                                {
                                    vulnerability.Severity = "Check passed";
                                }
                                // not performed = 6
                                else if (vulnerability.Severity_number == 6)
                                {
                                    vulnerability.Severity = "Check not performed";
                                }
                                // additional information =7	
                                else if (vulnerability.Severity_number == 7)
                                {
                                    vulnerability.Severity = "Additional information";
                                }
                                else if (vulnerability.Severity_number == 8)
                                {
                                    vulnerability.Severity = "Not approved";
                                }
                            }

                            // The Type code picks the base family text. An unknown code or a
                            // missing attribute leaves Plugin_family as it was before.
                            if (scanItem.Attribute("Type") != null)
                            {
                                string vulnType = scanItem.Attribute("Type").Value;
                                if(vulnType=="1")
                                {
                                    vulnerability.Plugin_family = "Windows Scan Results";
                                }
                                else if (vulnType == "2")
                                {
                                    vulnerability.Plugin_family = "SQL Server Scan Results";
                                }
                                else if (vulnType == "3")
                                {
                                    vulnerability.Plugin_family = "Internet Information Services (IIS) Scan Results";
                                }
                                else if (vulnType == "4")
                                {
                                    vulnerability.Plugin_family = "Desktop Application Scan Results";
                                }
                                else if (vulnType == "5")
                                {
                                    vulnerability.Plugin_family = "Security Update Scan Results";
                                }
                            }
                            // Cat appends to whatever Type produced, so it must run after the Type
                            // block. For example, Type "2" with Cat "1" gives "SQL Server Scan
                            // Results - Administrative Vulnerabilities".
                            if (scanItem.Attribute("Cat") != null)
                            {
                                string vulnCat = scanItem.Attribute("Cat").Value;
                                if (vulnCat == "1")
                                {
                                    vulnerability.Plugin_family += " - Administrative Vulnerabilities";
                                }
                                else if (vulnCat == "2")
                                {
                                    vulnerability.Plugin_family += " - Additional System Information";
                                }
                            }

                            // The Synopsis reads the name, family and severity set above, so this
                            // line must stay after those blocks. For example, Name "Password
                            // expiration", Type "1", Cat "1" and Grade "2" give "Password
                            // expiration (Windows Scan Results - Administrative Vulnerabilities):
                            // Check failed (critical)".
                            vulnerability.Synopsis = $"{vulnerability.Plugin_name} ({vulnerability.Plugin_family}): {vulnerability.Severity}";
                            // The name is copied from the host rather than re-read. A SecScan
                            // without a Machine attribute therefore passes on the host's unset
                            // name.
                            vulnerability.Host_name = host.Host_name;

                            vulnerability.Source_tool = "MBSA";
                            host.AddMbsaVulnerability(vulnerability);

                        }
                    }
                    hosts.Add(host);
                }
                return hosts;
            }
            catch (System.Exception ex)
            {
                Log.log.Error(ex.ToString());
                errorMessage = ex.ToString();
                return null;
            }
        }
        /// <summary>
        /// Expects at least 15 columns, indexes 0 to 14, with column 1 not read. A shorter row
        /// throws IndexOutOfRangeException. Rows are matched to hosts by exact string equality of
        /// the IP in column 2.
        /// </summary>
        private void readRow(string[] csvRow, List<Host> hosts)
        {
            string owner = csvRow[0];
            string ip_address = csvRow[2];

            string port = csvRow[3];
            string severity = csvRow[4];
            string initial_detection = csvRow[5];
            string latest_detection = csvRow[6];
            string age_days = csvRow[7];
            string cvss_base_score = csvRow[8];
            string cve = csvRow[9];
            string name = csvRow[10];
            string description = csvRow[11];
            string solution = csvRow[12];
            string source = csvRow[13];
            string plugin_id = csvRow[14];
            bool found = false;

            // The loop does not stop at the first match, so every host in the list with this IP
            // receives its own new vulnerability.
            foreach (Host host in hosts)
            {
                if (host.Host_ip == ip_address)
                {
                    host.AddVulnerability(createVulnerability(owner, ip_address, port, severity, initial_detection, latest_detection, age_days, cvss_base_score, cve, name, description, solution, source, plugin_id));
                    found = true;
                }
            }
            // Need to add host if it wasn't found before adding vulnerability
            if (!found)
            {
                Host host = createHost(owner, ip_address);
                host.AddVulnerability(createVulnerability(owner, ip_address, port, severity, initial_detection, latest_detection, age_days, cvss_base_score, cve, name, description, solution, source, plugin_id));
                hosts.Add(host);
            }
        }
        /// <summary>
        /// Severity codes "0" to "4" map to Informational, Low, Medium, High and Critical, with a
        /// reversed number. For example, "4" gives Critical with 0 and "0" gives Informational with
        /// 4, so lower numbers are more serious. Any other code leaves both fields unset.
        /// </summary>
        private Vulnerability createVulnerability(string owner, string ip, string port, string severity, string initial_detection, string latest_detection, string age_days, string cvss_base_score, string cve, string name, string description, string solution, string source, string plugin_id)
        {
            Vulnerability vulnerability = new Vulnerability();
            // The IP is used as the host name, matching createHost, which names hosts by IP.
            vulnerability.Host_name = ip;
            // Convert.ToInt32 throws on an empty or non-numeric port cell, so one bad row fails
            // the caller.
            vulnerability.Port = Convert.ToInt32(port);
            if (severity == "0")
            {
                vulnerability.Severity = "Informational";
                vulnerability.Severity_number = 4;
            }
            else if (severity == "1")
            {
                vulnerability.Severity = "Low";
                vulnerability.Severity_number = 3;
            }
            else if (severity == "2")
            {
                vulnerability.Severity = "Medium";
                vulnerability.Severity_number = 2;
            }
            else if (severity == "3")
            {
                vulnerability.Severity = "High";
                vulnerability.Severity_number = 1;
            }
            else if (severity == "4")
            {
                vulnerability.Severity = "Critical";
                vulnerability.Severity_number = 0;
            }

            // The one score column fills both the CVSS and CVSS3 fields; it is read with a dot as
            // decimal mark whatever the locale, and an empty cell gives 0.
            decimal.TryParse(cvss_base_score, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal cvss_base_value);
            vulnerability.Cvss_base_score = cvss_base_value;
            vulnerability.Cvss3_base_score = cvss_base_value;
            vulnerability.Cve_numbers = cve;
            vulnerability.Plugin_name = name;
            vulnerability.Synopsis = description;
            vulnerability.Description = description;
            vulnerability.Solution = solution;
            vulnerability.Source_tool = source;
            vulnerability.Plugin_id = plugin_id;
            // This fixed tool name is written last, so it replaces the source column value
            // assigned a few lines above.
            vulnerability.Source_tool ="MBSA";
            return vulnerability;
        }
        /// <summary>
        /// owner is accepted but not stored. Both the IP and the display name come from ip, so a
        /// host is shown by its address.
        /// </summary>
        private Host createHost(string owner, string ip)
        {
            Host host = new Host();
            host.Host_ip = ip;
            host.Host_name = ip;
            return host;
        }
    }
}
