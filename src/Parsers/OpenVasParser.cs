/*
 * Turns an OpenVAS or Greenbone XML report into hosts with findings. ImportFile walks the results
 * in order. It computes each severity from the CVSS score or the threat, filters it, and finds or
 * creates the host by address; createHost pulls that host's details from the report. It then fills
 * the finding from the result, its nvt and the nvt's pipe-separated tags, and references collects
 * CVE, BID and URL references in either the newer or the older layout. Subclasses change only the
 * SourceTool name stamped on each finding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace DrateZa.Parsers
{
    /// <summary>
    /// Reads an OpenVAS (Greenbone) XML report: one host per result host address, one finding
    /// per result. The severity comes from the result's CVSS score in the bands NessusParser
    /// uses (9 Critical, 7 High, 4 Medium, above 0 Low, else Informational), or from its threat
    /// when there is no score.
    /// </summary>
    public class OpenVasParser
    {
        /// <summary>
        /// Overridden by subclasses to change only the tool name written into Source_tool; the
        /// parsing is shared.
        /// </summary>
        protected virtual string SourceTool
        {
            get { return "OpenVAS"; }
        }

        /// <summary>
        /// The flags select which severities are kept. A wrong root element or any exception gives
        /// null and a message in errorMessage.
        /// </summary>
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage, bool includeFilterInformational = true, bool includeFilterLow = true, bool includeFilterMedium = true, bool includeFilterHigh = true, bool includeFilterCritical = true)
        {
            errorMessage = string.Empty;
            try
            {
                XDocument sourceDoc = XDocument.Load(filePathToLoad);
                // The root must be report; the wrapped form is handled by looking for a nested
                // report just below.
                if (sourceDoc.Root.Name != "report")
                {
                    errorMessage = "Error, the file " + filePathToLoad + " is not an OpenVAS XML report (element: report, is missing from file)";
                    return null;
                }
                string reportName = System.IO.Path.GetFileName(filePathToLoad);
                string[] severities = { "Critical", "High", "Medium", "Low", "Informational" };
                bool[] includeSeverityNumber = { includeFilterCritical, includeFilterHigh, includeFilterMedium, includeFilterLow, includeFilterInformational };
                // A report exported from the web interface wraps the report in a report element.
                XElement report = sourceDoc.Root.Element("report") ?? sourceDoc.Root;
                ObservableCollection<Host> hosts = new ObservableCollection<Host>();
                // A report with no results element gives an empty host collection.
                foreach (XElement result in report.Element("results")?.Elements("result") ?? Enumerable.Empty<XElement>())
                {
                    XElement nvt = result.Element("nvt");
                    Vulnerability vulnerability = new Vulnerability();
                    decimal score;
                    // The score is parsed with the invariant culture, so "5.0" reads the same
                    // under any locale. Text that is not a number makes hasScore false.
                    bool hasScore = decimal.TryParse(result.Element("severity")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out score);
                    // Log and other threats that are no severity count as Informational.
                    int threat = Array.IndexOf(severities, result.Element("threat")?.Value);
                    // A score takes precedence over the threat. Score 6.4 gives Medium (2), 9.0
                    // gives Critical (0), and 0 or below gives Informational (4). Without a score,
                    // threat "High" gives 1.
                    vulnerability.Severity_number = hasScore ? (score >= 9 ? 0 : score >= 7 ? 1 : score >= 4 ? 2 : score > 0 ? 3 : 4) : (threat < 0 ? 4 : threat);
                    // The severity name always comes from the number, so a result's own threat
                    // text never reaches Severity; it is kept in Risk_factor instead.
                    vulnerability.Severity = severities[vulnerability.Severity_number];
                    if (!includeSeverityNumber[vulnerability.Severity_number])
                    {
                        continue;
                    }

                    XElement hostElement = result.Element("host");
                    // The address is the host element's first direct text, trimmed, because that
                    // element can also hold child elements such as hostname.
                    string hostIp = hostElement?.Nodes().OfType<XText>().FirstOrDefault()?.Value.Trim();
                    Host host = hosts.FirstOrDefault(h => h.Host_ip == hostIp);
                    if (host == null)
                    {
                        host = createHost(report, hostIp, hostElement?.Element("hostname")?.Value);
                        hosts.Add(host);
                    }

                    // Tags look like "key=value|key=value". Entries without '=' are dropped, a
                    // repeated key keeps its first value, and a value keeps everything after its
                    // first '='. For example, "summary=A|cvss_base_vector=AV:N" gives two entries.
                    Dictionary<string, string> tags = (nvt?.Element("tags")?.Value ?? string.Empty).Split('|')
                        .Where(t => t.Contains('=')).GroupBy(t => t.Substring(0, t.IndexOf('='))).ToDictionary(g => g.Key, g => g.First().Substring(g.Key.Length + 1));
                    // "443/tcp" splits into ["443","tcp"]. A missing port element gives [""],
                    // which leads to port 0, an empty service name and no protocol.
                    string[] portAndProtocol = (result.Element("port")?.Value ?? string.Empty).Split('/');
                    int port;
                    vulnerability.ReportName = reportName;
                    vulnerability.Source_tool = SourceTool;
                    vulnerability.Source_path = filePathToLoad;
                    vulnerability.Host_name = host.Host_name;
                    // "general/tcp" names no port: port 0 and service "general".
                    vulnerability.Port = int.TryParse(portAndProtocol[0], out port) ? port : 0;
                    // A service name is set only when there is no port number, so numbered ports
                    // leave Service_name null.
                    vulnerability.Service_name = vulnerability.Port == 0 ? portAndProtocol[0] : null;
                    vulnerability.Protocol = portAndProtocol.Length > 1 ? portAndProtocol[1] : null;
                    vulnerability.Plugin_id = nvt?.Attribute("oid")?.Value;
                    vulnerability.Plugin_name = result.Element("name")?.Value ?? nvt?.Element("name")?.Value;
                    vulnerability.Plugin_family = nvt?.Element("family")?.Value;
                    vulnerability.Risk_factor = result.Element("threat")?.Value;
                    // With no parsable score, the CVSS base score is stored as 0.
                    vulnerability.Cvss_base_score = hasScore ? score : 0;
                    // The vector comes from the tags first, then from the first
                    // severities/severity/value of the nvt.
                    vulnerability.Cvss_vector = tags.ContainsKey("cvss_base_vector") ? tags["cvss_base_vector"] : nvt?.Element("severities")?.Element("severity")?.Element("value")?.Value;
                    // Each text falls back along a chain: the synopsis to the plugin name, and the
                    // description to the synopsis.
                    vulnerability.Synopsis = tags.ContainsKey("summary") ? tags["summary"] : vulnerability.Plugin_name;
                    vulnerability.Description = tags.ContainsKey("insight") ? tags["insight"] : vulnerability.Synopsis;
                    vulnerability.Solution = nvt?.Element("solution")?.Value ?? (tags.ContainsKey("solution") ? tags["solution"] : null);
                    vulnerability.Plugin_output = result.Element("description")?.Value.Trim();
                    vulnerability.Cve_numbers = references(nvt, "cve");
                    vulnerability.Bid_numbers = references(nvt, "bid");
                    vulnerability.See_also = references(nvt, "url");
                    host.AddVulnerability(vulnerability);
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

        /// <summary>
        /// The report's host details (name, OS, scan times) for one address.
        /// </summary>
        private static Host createHost(XElement report, string hostIp, string hostName)
        {
            // The report's host details are matched by their ip element. With no match, every
            // detail and time is null.
            XElement hostDetails = report.Elements("host").FirstOrDefault(h => h.Element("ip")?.Value == hostIp);
            // Returns the value of the first detail element with the given name, or null.
            Func<string, string> detail = name => hostDetails?.Elements("detail").FirstOrDefault(d => d.Element("name")?.Value == name)?.Element("value")?.Value;
            return new Host
            {
                Host_ip = hostIp,
                Host_name = string.IsNullOrEmpty(hostName) ? (detail("hostname") ?? hostIp) : hostName,
                Operating_system = detail("best_os_txt"),
                Host_scan_started = hostDetails?.Element("start")?.Value,
                Host_scan_started_iso = hostDetails?.Element("start")?.Value,
                Host_scan_ended = hostDetails?.Element("end")?.Value,
                Host_scan_ended_iso = hostDetails?.Element("end")?.Value
            };
        }

        /// <summary>
        /// The NVT's references of one type, one per line: refs/ref elements in newer reports,
        /// the cve, bid and xref elements in older ones.
        /// </summary>
        private static string references(XElement nvt, string type)
        {
            // The type attribute is compared in lower case against "cve", "bid" or "url", and each
            // matching ref contributes its id.
            IEnumerable<string> values = nvt?.Element("refs")?.Elements("ref").Where(r => r.Attribute("type")?.Value.ToLower() == type).Select(r => r.Attribute("id")?.Value) ?? Enumerable.Empty<string>();
            // The older layout keeps URLs in an xref element; cve and bid use elements of their
            // own name.
            string oldStyle = nvt?.Element(type == "url" ? "xref" : type)?.Value;
            // The older layout's placeholders for "none" are skipped.
            if (oldStyle != null && oldStyle != "NOCVE" && oldStyle != "NOBID" && oldStyle != "NOXREF")
            {
                // The older values are comma-separated and may carry a "URL:" prefix. For example,
                // "URL:a, URL:b" gives the lines "a" and "b".
                values = values.Concat(oldStyle.Split(',').Select(v => v.Trim().Replace("URL:", string.Empty)));
            }
            string joined = string.Join(Environment.NewLine, values);
            // No references gives null rather than an empty string.
            return joined == string.Empty ? null : joined;
        }
    }
}
