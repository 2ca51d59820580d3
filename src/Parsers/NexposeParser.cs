/*
 * Parses an XML scan report in two passes. getVulnerabilities first builds a catalogue of
 * vulnerability definitions from every vulnerability element, because each definition appears once
 * while hosts refer to it by id. Each node element then becomes a Host, and each test id under the
 * node or under an endpoint service is looked up in that catalogue. Each match is passed through
 * Copy() and then filled with host, port, protocol, service and test details. Node-level tests get
 * port 0 and "N/A". A service with no tests yields a generated Informational service-detection
 * finding. Any exception is logged, its text is put in errorMessage, and null is returned.
 */
using DrateZa.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using System.Windows;

namespace DrateZa.Parsers
{
    public class NexposeParser
    {
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage)
        {
            ObservableCollection<Host> hosts = new ObservableCollection<Host>();
            errorMessage = "";
            try
            {
                System.Xml.Linq.XDocument sourceDoc = System.Xml.Linq.XDocument.Load(filePathToLoad);
                string reportName = System.IO.Path.GetFileName(filePathToLoad);
                // Need list of vulnerability Description in order to match result with Description for same Vulnerability_id
                List<Vulnerability> vulnerabilities = getVulnerabilities(sourceDoc);
                // Descendants matches node elements at any depth, and each one becomes exactly one
                // host, even when it has no tests or endpoints.
                var hostIssues = from issue in sourceDoc.Descendants("node") select issue;

                hostIssues = hostIssues.ToList();

                foreach (var hostIssue in hostIssues)
                {

                    Host host = new Host();

                    // The address also serves as the host name. Without an address, both the IP
                    // and the name stay unset.
                    if (hostIssue.Attribute("address") != null)
                    {
                        host.Host_ip = hostIssue.Attribute("address").Value;
                        host.Host_name = host.Host_ip;
                    }
                    // Capture MAC Adsress
                    if (hostIssue.Attribute("hardware-address") != null)
                    {
                        host.Mac_address = hostIssue.Attribute("hardware-address").Value;
                    }
                    // Capture FQDN

                    var names = hostIssue.Elements("names").Elements("name").ToList();
                    // Only the first name element is kept as the FQDN, and any further names are
                    // ignored.
                    if (names.Count() > 0)
                    {
                        host.Fqdn = names[0].Value;
                    }

                    // Capture Operating System
                    var oses = hostIssue.Elements("fingerprints").Elements("os").ToList();
                    if (oses.Count() > 0)
                    {
                        string product = string.Empty;
                        string version = string.Empty;
                        if (oses[0].Attribute("product") != null)
                        {
                            product = oses[0].Attribute("product").Value;
                        }
                        if (oses[0].Attribute("version") != null)
                        {
                            version = oses[0].Attribute("version").Value;
                        }
                        // Product and version are joined with a space when a version exists. For
                        // example, product "Linux" with version "3.10" gives "Linux 3.10", and
                        // with no version the result is just "Linux".
                        if (version != string.Empty)
                        {
                            host.Operating_system = product + " " + version;
                        }
                        else
                        {
                            host.Operating_system = product;
                        }
                    }
                    var tests = hostIssue.Elements("tests").Elements("test").ToList();
                    foreach (var test in tests)
                    {
                        // Each test must carry an id attribute; a missing one throws. The trimmed
                        // id is compared with catalogue Plugin_id values by exact string equality.
                        string test_id = test.Attribute("id").Value.Trim();
                        Vulnerability hostVulnerability = vulnerabilities.Find(v => v.Plugin_id == test_id).Copy();
                        hostVulnerability.ReportName = reportName;
                        hostVulnerability.Source_tool = "Nexpose";
                        hostVulnerability.Source_path = filePathToLoad;
                        hostVulnerability.Host_name = host.Host_name;
                        // Node-level tests are not tied to any endpoint, so port 0 and "N/A" mark
                        // them as host-wide.
                        hostVulnerability.Port = 0;
                        hostVulnerability.Protocol = "N/A";
                        hostVulnerability.Service_name = "N/A";
                        // The test element's own text, converted from HTML, replaces the catalogue
                        // title as the Synopsis for this host.
                        hostVulnerability.Synopsis = HtmlToText.ConvertHtml(test.Value);
                        if (test.Attribute("pci-compliance-status") != null)
                        {
                            // The status is trimmed, and the attribute name is recorded as the
                            // check name, so later code can tell where the result came from.
                            hostVulnerability.Compliance_result = test.Attribute("pci-compliance-status").Value.Trim();
                            hostVulnerability.Compliance_check_name = "pci-compliance-status";
                        }
                        host.AddVulnerability(hostVulnerability);

                    }
                    var endpoints = hostIssue.Elements("endpoints").Elements("endpoint").ToList();

                    foreach (var endpoint in endpoints)
                    {
                        // The protocol and port attributes are required. A missing one, or a
                        // non-numeric port, throws and fails the import.
                        string protocol = endpoint.Attribute("protocol").Value;
                        int port = Convert.ToInt32(endpoint.Attribute("port").Value);
                        string service_name = string.Empty;
                        // If there are no services - port is open but no service detected
                        var services = endpoint.Elements("services").Elements("service").ToList();
                        foreach (var service in services)
                        {
                            service_name = service.Attribute("name").Value;
                            var testIds = service.Elements("tests").Elements("test").ToList();

                            // A service with no tests still records the open port. For example,
                            // service "HTTP" on 80/tcp gives Plugin_id "HTTP detection" and
                            // Synopsis "Port 80/tcp was found to be open", at Informational level
                            // 4.
                            if (testIds.Count() == 0)
                            {
                                // Report open port as a service detection finding
                                Vulnerability hostVulnerability = new Vulnerability();
                                hostVulnerability.Source_tool = "Nexpose";
                                hostVulnerability.Host_name = host.Host_name;
                                hostVulnerability.Port = port;
                                hostVulnerability.Protocol = protocol;
                                hostVulnerability.Service_name = service_name;
                                hostVulnerability.Severity = "Informational";
                                hostVulnerability.Severity_number = 4;
                                hostVulnerability.Description = "The service " + service_name + " was found to be listening on port " + port.ToString() + "/" + protocol;
                                hostVulnerability.Synopsis = "Port " + port.ToString() + "/" + protocol + " was found to be open";
                                hostVulnerability.Solution = "Protect your target with an IP filter.";
                                hostVulnerability.Plugin_id = service_name + " detection";
                                hostVulnerability.Plugin_name = service_name + " detection";
                                hostVulnerability.Plugin_type = "Port scanner";
                                hostVulnerability.Plugin_family = "Service detection";
                                host.AddVulnerability(hostVulnerability);
                            }
                            else
                            {
                                foreach (var test in testIds)
                                {
                                    string test_id = test.Attribute("id").Value.Trim();

                                    // Same lookup as for node-level tests, but the finding takes
                                    // this endpoint's port, protocol and the current service name.
                                    Vulnerability hostVulnerability = vulnerabilities.Find(v => v.Plugin_id == test_id).Copy();
                                    hostVulnerability.Source_tool = "Nexpose";
                                    hostVulnerability.Host_name = host.Host_name;
                                    hostVulnerability.Port = port;
                                    hostVulnerability.Protocol = protocol;
                                    hostVulnerability.Service_name = service_name;
                                    hostVulnerability.Synopsis = HtmlToText.ConvertHtml(test.Value);
                                    if (test.Attribute("pci-compliance-status") != null)
                                    {
                                        hostVulnerability.Compliance_result = test.Attribute("pci-compliance-status").Value.Trim();
                                        hostVulnerability.Compliance_check_name = "pci-compliance-status";
                                    }
                                    host.AddVulnerability(hostVulnerability);

                                }
                            }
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

        // Vulnerability descriptions are only listed once in the report. Need to extract here and look up later when results are filled out
        private List<Vulnerability> getVulnerabilities(System.Xml.Linq.XDocument document)
        {
            // Returns one Vulnerability per vulnerability element, at any depth, in document
            // order. Host fields are left unset, because ImportFile fills them per test.
            List<Vulnerability> vulnerabilities = new List<Vulnerability>();
            var vulns = from vulnerability in document.Descendants("vulnerability") select vulnerability;
            vulns = vulns.ToList();
            foreach (var vuln in vulns)
            {
                Vulnerability vulnerability = new Vulnerability();
                if (vuln.Attribute("id") != null)
                {
                    vulnerability.Plugin_id = vuln.Attribute("id").Value;
                    // The name starts as the id with dashes replaced by spaces, and a title below
                    // overwrites it. The family is the text before the first dash. For example, id
                    // "ssl-weak-cipher" gives name "ssl weak cipher" and family "ssl". An id with
                    // no dash, or one starting with a dash, leaves the family unset.
                    vulnerability.Plugin_name = vuln.Attribute("id").Value.Replace("-", " ");
                    int n = vuln.Attribute("id").Value.IndexOf("-");
                    if (n > 0)
                    {
                        vulnerability.Plugin_family = vuln.Attribute("id").Value.Substring(0, n);
                    }
                }
                if (vuln.Attribute("title") != null)
                {
                    vulnerability.Synopsis = vuln.Attribute("title").Value;
                    vulnerability.Plugin_name = vuln.Attribute("title").Value;
                }

                if (vuln.Attribute("severity") != null)
                {
                    //10-8 critical
                    // 7- 4 high
                    //4-0 medium
                    int severity = Convert.ToInt32(vuln.Attribute("severity").Value);
                    // Boundaries are inclusive at the lower end: 8 and above is Critical 0, 4 to 7
                    // is High 1, and anything below 4, including negatives, is Medium 2. No Low or
                    // Informational level comes from this mapping, and non-numeric text throws.
                    if (severity >= 8)
                    {
                        vulnerability.Severity = "Critical";
                        vulnerability.Severity_number = 0;
                    }
                    else if (severity >= 4)
                    {
                        vulnerability.Severity = "High";
                        vulnerability.Severity_number = 1;
                    }
                    else
                    {
                        vulnerability.Severity = "Medium";
                        vulnerability.Severity_number = 2;
                    }
                }



                // A missing cvssScore attribute leaves the score at its default as well.
                decimal cvss_base_value;
                if (vuln.Attribute("cvssScore") != null)
                {
                    // TryParse leaves the score unset on bad text instead of failing the import; the
                    // score is read with a dot as decimal mark whatever the locale.
                    if (decimal.TryParse(vuln.Attribute("cvssScore").Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cvss_base_value))
                    {
                        vulnerability.Cvss_base_score = cvss_base_value;
                    }
                }
                if (vuln.Attribute("cvssVector") != null)
                {
                    vulnerability.Cvss_vector = vuln.Attribute("cvssVector").Value;
                }
                // 20130813
                if (vuln.Attribute("published") != null)
                {
                    // The value is read as digits in year, month, day order. Text shorter than
                    // eight characters throws on Substring, and an impossible month or day throws
                    // from the DateTime constructor. The invariant culture forces slashes in the
                    // output, whatever the machine's locale.
                    string publishedDate = vuln.Attribute("published").Value;
                    int yyyy = Convert.ToInt32(publishedDate.Substring(0, 4));
                    int mm = Convert.ToInt32(publishedDate.Substring(4, 2));
                    int dd = Convert.ToInt32(publishedDate.Substring(6, 2));
                    System.DateTime dt = new System.DateTime(yyyy, mm, dd);
                    vulnerability.Vulnerability_publication_date = dt.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
                }

                // The description element is required. Element returns null when it is missing,
                // and reading Value then throws, failing the whole import.
                vulnerability.Description = HtmlToText.ConvertHtml(vuln.Element("description").Value.Trim());
                var exploits = vuln.Element("exploits")?.Elements("exploit")?.ToList();
                if (exploits != null && exploits.Any())
                {
                    // Exploit_available is stored as the text "true". Exploitability_ease ends up
                    // as the skillLevel of the last exploit listed, and a missing skillLevel
                    // throws.
                    vulnerability.Exploit_available = "true";
                    foreach (var exploit in exploits)
                    {
                        vulnerability.Exploitability_ease = exploit.Attribute("skillLevel").Value;
                    }
                }

                // Elements on a sequence never returns null, so an element without references just
                // yields an empty list. When a source type repeats, the last reference of that
                // type wins.
                var refs = vuln.Elements("references")?.Elements("reference")?.ToList();
                foreach (var reference in refs)
                {
                    string referenceSource = reference.Attribute("source")?.Value;
                    if (referenceSource == "BID")
                    {
                        vulnerability.Bid_numbers = reference.Value;
                    }
                    else if (referenceSource == "CVE")
                    {
                        vulnerability.Cve_numbers = reference.Value;
                    }
                    else if (referenceSource == "URL")
                    {
                        vulnerability.See_also = reference.Value;
                    }
                }
                // The solution element is required, just like description. Its HTML is converted
                // to plain text before being stored.
                vulnerability.Solution = HtmlToText.ConvertHtml(vuln.Element("solution").Value.Trim());
                vulnerabilities.Add(vulnerability);
            }
            return vulnerabilities;
        }

    }
}
