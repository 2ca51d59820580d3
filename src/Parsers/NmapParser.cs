/*
 * Turns an Nmap XML run into hosts with port findings. ImportFile skips hosts reported down. It
 * takes each host's addresses, first hostname, first OS match and scan times, then adds one
 * Informational finding per open or open|filtered port, described from its service element and
 * scripts. No severity filtering applies, since every finding here is Informational. Any exception
 * gives null with the message in errorMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace DrateZa.Parsers
{
    /// <summary>
    /// Reads Nmap's XML output (-oX): one host per scanned address that is up, with an
    /// Informational finding for each open port and the service found on it.
    /// </summary>
    public class NmapParser
    {
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                XDocument sourceDoc = XDocument.Load(filePathToLoad);
                // A file whose root is not nmaprun gives null and a message, not an empty
                // collection.
                if (sourceDoc.Root.Name != "nmaprun")
                {
                    errorMessage = "Error, the file " + filePathToLoad + " is not an Nmap XML file (element: nmaprun, is missing from file)";
                    return null;
                }
                string reportName = System.IO.Path.GetFileName(filePathToLoad);
                ObservableCollection<Host> hosts = new ObservableCollection<Host>();
                // Only a status of "down" excludes a host, so a host with no status element is
                // still read.
                foreach (XElement hostElement in sourceDoc.Root.Elements("host").Where(h => h.Element("status")?.Attribute("state")?.Value != "down"))
                {
                    Host host = new Host();
                    // The first address that is not a MAC is taken as the IP, which can be IPv4 or
                    // IPv6. The MAC address is read separately.
                    host.Host_ip = hostElement.Elements("address").FirstOrDefault(a => a.Attribute("addrtype")?.Value != "mac")?.Attribute("addr")?.Value;
                    host.Mac_address = hostElement.Elements("address").FirstOrDefault(a => a.Attribute("addrtype")?.Value == "mac")?.Attribute("addr")?.Value;
                    host.Fqdn = hostElement.Element("hostnames")?.Elements("hostname").FirstOrDefault()?.Attribute("name")?.Value;
                    // Without a DNS name the address names the host, as in the other parsers.
                    host.Host_name = host.Fqdn ?? host.Host_ip;
                    // Only the first osmatch element is used, with the type of its first osclass.
                    XElement osMatch = hostElement.Element("os")?.Elements("osmatch").FirstOrDefault();
                    host.Operating_system = osMatch?.Attribute("name")?.Value;
                    host.System_type = osMatch?.Element("osclass")?.Attribute("type")?.Value;
                    // starttime and endtime are Unix seconds. unixTime renders each in UTC twice,
                    // once as plain text and once in ISO 8601 style.
                    host.Host_scan_started = unixTime(hostElement.Attribute("starttime")?.Value, "yyyy-MM-dd HH:mm:ss");
                    host.Host_scan_started_iso = unixTime(hostElement.Attribute("starttime")?.Value, "yyyy-MM-ddTHH:mm:ssZ");
                    host.Host_scan_ended = unixTime(hostElement.Attribute("endtime")?.Value, "yyyy-MM-dd HH:mm:ss");
                    host.Host_scan_ended_iso = unixTime(hostElement.Attribute("endtime")?.Value, "yyyy-MM-ddTHH:mm:ssZ");

                    // A host without a ports element still gets added, just with no findings.
                    foreach (XElement port in hostElement.Element("ports")?.Elements("port") ?? Enumerable.Empty<XElement>())
                    {
                        // "open|filtered" counts as open; closed and filtered ports give no finding.
                        if (port.Element("state")?.Attribute("state")?.Value.StartsWith("open") != true)
                        {
                            continue;
                        }
                        XElement service = port.Element("service");
                        Vulnerability vulnerability = new Vulnerability();
                        vulnerability.ReportName = reportName;
                        vulnerability.Source_tool = "Nmap";
                        vulnerability.Source_path = filePathToLoad;
                        vulnerability.Host_name = host.Host_name;
                        // Convert.ToInt32 of a missing portid gives 0. Non-numeric text throws and
                        // ends the whole import.
                        vulnerability.Port = Convert.ToInt32(port.Attribute("portid")?.Value);
                        vulnerability.Protocol = port.Attribute("protocol")?.Value;
                        vulnerability.Service_name = service?.Attribute("name")?.Value ?? "unknown";
                        vulnerability.Severity = "Informational";
                        vulnerability.Severity_number = 4;
                        // product, version and extrainfo are joined with spaces, and missing ones
                        // are left out. For example, product "httpd" with version "2.4" gives
                        // "httpd 2.4", which shows in the description as "The service http (httpd
                        // 2.4) was found to be listening on port 80/tcp".
                        string product = string.Join(" ", new[] { "product", "version", "extrainfo" }.Select(a => service?.Attribute(a)?.Value).Where(v => v != null));
                        vulnerability.Synopsis = "Port " + vulnerability.Port + "/" + vulnerability.Protocol + " was found to be open";
                        vulnerability.Description = "The service " + vulnerability.Service_name + (product == string.Empty ? string.Empty : " (" + product + ")") + " was found to be listening on port " + vulnerability.Port + "/" + vulnerability.Protocol;
                        // With no real plugin, the service name serves as the plugin id and name,
                        // for example "http detection".
                        vulnerability.Plugin_id = vulnerability.Service_name + " detection";
                        vulnerability.Plugin_name = vulnerability.Service_name + " detection";
                        vulnerability.Plugin_type = "Port scanner";
                        vulnerability.Plugin_family = "Service detection";
                        // Each CPE of the service goes on its own line; with no service this is an
                        // empty string.
                        vulnerability.Cpe = string.Join(Environment.NewLine, service?.Elements("cpe").Select(c => c.Value) ?? Enumerable.Empty<string>());
                        // Each script result becomes one "id: output" line.
                        vulnerability.Plugin_output = string.Join(Environment.NewLine, port.Elements("script").Select(s => s.Attribute("id")?.Value + ": " + s.Attribute("output")?.Value));
                        host.AddVulnerability(vulnerability);
                    }
                    hosts.Add(host);
                }
                return hosts;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                errorMessage = ex.Message;
                return null;
            }
        }

        private static string unixTime(string seconds, string format)
        {
            // A missing attribute gives null instead of a time. The seconds are converted to UTC
            // before formatting, with the invariant culture.
            return seconds == null ? null : DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(seconds)).UtcDateTime.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
