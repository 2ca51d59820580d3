/*
 * Turns a Burp issues XML file into hosts that each carry their findings. ImportFile walks the
 * issue elements in file order. It maps and filters each severity, finds or creates the host by
 * its ip attribute, and fills a Vulnerability from the issue's child elements. The HTML parts are
 * passed through HtmlToText, and the request and response go through messageText. Any exception,
 * including a bad base64 message, ends the import with null and a message in errorMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DrateZa.Helpers;

namespace DrateZa.Parsers
{
    /// <summary>
    /// Reads Burp's issues export (XML): one host per issue host address, one finding per issue.
    /// Burp's severities High, Medium, Low and Information map to High, Medium, Low and
    /// Informational.
    /// </summary>
    public class BurpParser
    {
        /// <summary>
        /// The five flags select which severities are kept. A file with the wrong root element, or
        /// any exception, gives null and a non-empty errorMessage instead of an empty collection.
        /// </summary>
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage, bool includeFilterInformational = true, bool includeFilterLow = true, bool includeFilterMedium = true, bool includeFilterHigh = true, bool includeFilterCritical = true)
        {
            errorMessage = string.Empty;
            try
            {
                XDocument sourceDoc = XDocument.Load(filePathToLoad);
                if (sourceDoc.Root.Name != "issues")
                {
                    errorMessage = "Error, the file " + filePathToLoad + " is not a Burp issues XML file (element: issues, is missing from file)";
                    return null;
                }
                string reportName = System.IO.Path.GetFileName(filePathToLoad);
                // The array is indexed by Severity_number: 0 is Critical, 1 High, 2 Medium, 3 Low
                // and 4 Informational.
                bool[] includeSeverityNumber = { includeFilterCritical, includeFilterHigh, includeFilterMedium, includeFilterLow, includeFilterInformational };
                ObservableCollection<Host> hosts = new ObservableCollection<Host>();
                foreach (XElement issue in sourceDoc.Root.Elements("issue"))
                {
                    Vulnerability vulnerability = new Vulnerability();
                    // Burp's "Information" is renamed to match the common severity names. A
                    // missing severity element leaves null here.
                    vulnerability.Severity = issue.Element("severity")?.Value == "Information" ? "Informational" : issue.Element("severity")?.Value;
                    vulnerability.Severity_number = Array.IndexOf(new[] { "Critical", "High", "Medium", "Low", "Informational" }, vulnerability.Severity);
                    // An unknown or missing severity becomes Informational (4), so the filter
                    // lookup below always gets an index from 0 to 4. For example, "Information"
                    // becomes "Informational", which has index 4.
                    if (vulnerability.Severity_number < 0)
                    {
                        vulnerability.Severity = "Informational";
                        vulnerability.Severity_number = 4;
                    }
                    // Filtered issues are skipped before any host is looked up, so a host whose
                    // issues are all filtered out never appears.
                    if (!includeSeverityNumber[vulnerability.Severity_number])
                    {
                        continue;
                    }

                    XElement hostElement = issue.Element("host");
                    string hostIp = hostElement?.Attribute("ip")?.Value;
                    Uri hostUri;
                    // The host element's text is parsed as an absolute URI to get the FQDN, port
                    // and scheme. If it does not parse, hostUri stays null, which gives port 0 and
                    // no service name.
                    Uri.TryCreate(hostElement?.Value, UriKind.Absolute, out hostUri);
                    // Issues are grouped by the ip attribute alone, so the first issue seen for an
                    // address sets the host's name and FQDN.
                    Host host = hosts.FirstOrDefault(h => h.Host_ip == hostIp);
                    if (host == null)
                    {
                        host = new Host { Host_ip = hostIp, Host_name = hostElement?.Value, Fqdn = hostUri?.Host };
                        hosts.Add(host);
                    }

                    vulnerability.ReportName = reportName;
                    vulnerability.Source_tool = "Burp";
                    vulnerability.Source_path = filePathToLoad;
                    vulnerability.Host_name = host.Host_name;
                    // Uri.Port gives the scheme's default port when the URI names none, for
                    // example 443 for https.
                    vulnerability.Port = hostUri?.Port ?? 0;
                    vulnerability.Protocol = "tcp";
                    vulnerability.Service_name = hostUri?.Scheme;
                    vulnerability.SerialNumber = issue.Element("serialNumber")?.Value;
                    vulnerability.Type = issue.Element("type")?.Value;
                    vulnerability.Name = issue.Element("name")?.Value;
                    // Burp has no plugin fields, so the issue type and name fill the plugin id,
                    // plugin name and synopsis.
                    vulnerability.Plugin_id = vulnerability.Type;
                    vulnerability.Plugin_name = vulnerability.Name;
                    vulnerability.Synopsis = vulnerability.Name;
                    vulnerability.Path = issue.Element("path")?.Value;
                    vulnerability.Location = issue.Element("location")?.Value;
                    vulnerability.Confidence = issue.Element("confidence")?.Value;
                    vulnerability.IssueBackground = HtmlToText.ConvertHtml(issue.Element("issueBackground")?.Value);
                    vulnerability.IssueDetail = HtmlToText.ConvertHtml(issue.Element("issueDetail")?.Value);
                    vulnerability.RemediationBackground = HtmlToText.ConvertHtml(issue.Element("remediationBackground")?.Value);
                    vulnerability.RemediationDetail = HtmlToText.ConvertHtml(issue.Element("remediationDetail")?.Value);
                    vulnerability.VulnerabilityClassifications = HtmlToText.ConvertHtml(issue.Element("vulnerabilityClassifications")?.Value);
                    vulnerability.See_also = HtmlToText.ConvertHtml(issue.Element("references")?.Value);
                    // Description and Solution take the general background texts, not the
                    // issue-specific details, which are kept in their own fields.
                    vulnerability.Description = vulnerability.IssueBackground;
                    vulnerability.Solution = vulnerability.RemediationBackground;
                    XElement requestResponse = issue.Element("requestresponse");
                    vulnerability.Request = messageText(requestResponse?.Element("request"));
                    vulnerability.Response = messageText(requestResponse?.Element("response"));
                    host.AddVulnerability(vulnerability);
                }
                // Hosts come back in the order their first kept issue appears in the file.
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
        /// A request or response, decoded when Burp wrote it in base64.
        /// </summary>
        private static string messageText(XElement message)
        {
            // Only a base64 attribute of exactly "true" triggers decoding, and the bytes are read
            // as UTF-8. A missing element gives null.
            if (message?.Attribute("base64")?.Value == "true")
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(message.Value));
            }
            return message?.Value;
        }
    }
}
