/*
 * Turns an OWASP ZAP XML report into hosts with findings. ImportFile goes site by site, sharing
 * one host among sites with the same host attribute, and adds a finding per alert item. Each
 * finding's severity comes from the clamped risk code, and its output lists every instance. HTML
 * texts pass through HtmlToText. Any exception gives null with the message in errorMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using DrateZa.Helpers;

namespace DrateZa.Parsers
{
    /// <summary>
    /// Reads OWASP ZAP's XML report: one host per site host, one finding per alert with its
    /// instances as output. ZAP's risk codes 3 to 0 map to High, Medium, Low and Informational.
    /// </summary>
    public class OwaspZapParser
    {
        /// <summary>
        /// No severity filters are taken. A wrong root element or any exception gives null and a
        /// message.
        /// </summary>
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                XDocument sourceDoc = XDocument.Load(filePathToLoad);
                if (sourceDoc.Root.Name != "OWASPZAPReport")
                {
                    errorMessage = "Error, the file " + filePathToLoad + " is not an OWASP ZAP XML report (element: OWASPZAPReport, is missing from file)";
                    return null;
                }
                string reportName = System.IO.Path.GetFileName(filePathToLoad);
                // Indexed by ZAP risk code, so 0 is Informational and 3 is High.
                string[] severities = { "Informational", "Low", "Medium", "High" };
                ObservableCollection<Host> hosts = new ObservableCollection<Host>();
                foreach (XElement site in sourceDoc.Root.Elements("site"))
                {
                    string siteHost = site.Attribute("host")?.Value;
                    // Sites for the same host on different ports, such as http and https, share
                    // one host.
                    Host host = hosts.FirstOrDefault(h => h.Host_ip == siteHost);
                    if (host == null)
                    {
                        // ZAP gives only a host name, which fills the IP, name and FQDN alike.
                        host = new Host { Host_ip = siteHost, Host_name = siteHost, Fqdn = siteHost };
                        hosts.Add(host);
                    }
                    foreach (XElement alert in site.Element("alerts")?.Elements("alertitem") ?? Enumerable.Empty<XElement>())
                    {
                        // A missing risk code gives 0, which is Informational. Values are clamped
                        // to 0..3, so 5 becomes 3, High. Non-numeric text throws and ends the
                        // import.
                        int riskCode = Math.Min(Math.Max(Convert.ToInt32(alert.Element("riskcode")?.Value), 0), 3);
                        Vulnerability vulnerability = new Vulnerability();
                        vulnerability.ReportName = reportName;
                        vulnerability.Source_tool = "OWASP ZAP";
                        vulnerability.Source_path = filePathToLoad;
                        vulnerability.Host_name = host.Host_name;
                        vulnerability.Severity = severities[riskCode];
                        // This reverses the scale: risk code 3 gives number 1 (High) and 0 gives 4
                        // (Informational), so ZAP findings are never Critical.
                        vulnerability.Severity_number = 4 - riskCode;
                        // The port comes from the site, not the alert; a missing port attribute
                        // gives 0.
                        vulnerability.Port = Convert.ToInt32(site.Attribute("port")?.Value);
                        vulnerability.Protocol = "tcp";
                        vulnerability.Service_name = site.Attribute("ssl")?.Value == "true" ? "https" : "http";
                        vulnerability.Plugin_id = alert.Element("pluginid")?.Value;
                        // The name element is used, with the alert element as a fallback when name
                        // is absent.
                        vulnerability.Plugin_name = (alert.Element("name") ?? alert.Element("alert"))?.Value;
                        vulnerability.Synopsis = vulnerability.Plugin_name;
                        vulnerability.Confidence = alert.Element("confidencedesc")?.Value;
                        vulnerability.Description = HtmlToText.ConvertHtml(alert.Element("desc")?.Value);
                        vulnerability.Solution = HtmlToText.ConvertHtml(alert.Element("solution")?.Value);
                        vulnerability.See_also = HtmlToText.ConvertHtml(alert.Element("reference")?.Value);
                        // Always built, even when the ids are missing. For example, cweid 79 and
                        // wascid 8 give "CWE-79, WASC-8".
                        vulnerability.VulnerabilityClassifications = "CWE-" + alert.Element("cweid")?.Value + ", WASC-" + alert.Element("wascid")?.Value;
                        var instances = alert.Element("instances")?.Elements("instance").ToList();
                        vulnerability.Location = instances?.FirstOrDefault()?.Element("uri")?.Value;
                        // Each instance becomes one line of its method, uri, param and evidence
                        // joined by spaces, with empty parts left out. For example: "GET /search q
                        // <script>".
                        vulnerability.Plugin_output = string.Join(Environment.NewLine, instances?.Select(i => string.Join(" ", new[] { "method", "uri", "param", "evidence" }.Select(n => i.Element(n)?.Value).Where(v => !string.IsNullOrEmpty(v)))) ?? Enumerable.Empty<string>());
                        host.AddVulnerability(vulnerability);
                    }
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
    }
}
