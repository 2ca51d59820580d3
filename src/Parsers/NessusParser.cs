/*
 * Reads a Nessus v2 XML scan report into a collection of Host objects, each holding its
 * Vulnerability findings. ImportFile checks the first four lines for the NessusClientData_v2 root
 * element. It then copies the file to a timestamped temporary file with the cm:compliance prefix
 * stripped, and streams that copy with an XmlReader, so only one ReportHost element is held in
 * memory at a time. Each ReportHost goes to parseXmlHostElements, which fills the host properties,
 * maps severities, can recalculate them from the CVSS v3 base score, applies the severity filters
 * and copies the remaining plugin fields. A host whose parsing throws is logged and dropped; a
 * failure outside host parsing returns null with the message.
 */
using DrateZa.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DrateZa.Parsers
{

    /// <summary>
    /// Holds no fields, so each ImportFile call works only on its arguments and the temporary file
    /// it creates.
    /// </summary>
    public class NessusParser
    {
        /// <summary>
        /// Import a Nessus scan report (username must have access right where file is located)
        /// </summary>
        /// <param name="filePathToLoad"></param>
        /// <returns>List of Host objects</returns>
        public ObservableCollection<Host>? ImportFile(string filePathToLoad,
                                                       out string errorMessage,
                                                       bool includeFilterInformational = true,
                                                       bool includeFilterLow = true,
                                                       bool includeFilterMedium = true,
                                                       bool includeFilterHigh = true,
                                                       bool includeFilterCritical = true,
                                                       bool nessusSetSeverityBasedOnCvssV3BaseScore = true
                                                      )
        {
            // On success the message stays empty; it is set only on the paths that return null.
            errorMessage = string.Empty;
            // The temporary copy sits in the same folder as the input and is named as the input
            // plus an underscore and a yyyyMMddHHmmss timestamp. The finally block deletes it on
            // every exit, including the early non-v2 return, where it was never created;
            // File.Delete does not throw for a missing file.
            string pathTempMinusNamespaces = filePathToLoad + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            try
            {
                ObservableCollection<Host> hostsInFile = new();
                var beginningOfSearchText = string.Empty;
                // Only the first four lines are joined and searched, so the root marker must
                // appear within them. A shorter file is checked on the lines it has.
                using (StreamReader sr = File.OpenText(filePathToLoad))
                {
                    string currentLine = "";
                    int numLinesRead = 0;
                    while ((currentLine = sr.ReadLine()) != null)
                    {
                        beginningOfSearchText += currentLine;
                        numLinesRead = numLinesRead + 1;
                        if (numLinesRead == 4)
                        {
                            break;
                        }
                    }
                }
                // A match falls through to parsing; a miss returns null before any temporary file
                // is written.
                if (beginningOfSearchText.Contains("<NessusClientData_v2>"))
                {

                }
                else
                {
                    errorMessage = "Error, the file is not a Nessus v2 file (element: NessusClientData_v2, is missing from file";
                    return null;
                }
                beginningOfSearchText = string.Empty;
                //Parses the file and changes all cm:compliance tags into compliance tags
                using (var reader = new StreamReader(filePathToLoad))
                using (var writer = new StreamWriter(pathTempMinusNamespaces))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        // The line-by-line rewrite turns names such as cm:compliance-info into
                        // compliance-info, which are the plain names that parseXmlHostElements
                        // looks up with Element.
                        writer.WriteLine(line.Replace("cm:compliance", "compliance"));
                        line = String.Empty;
                    }
                }

                // Every Vulnerability is stamped with the bare file name, not the full path, as
                // both ReportName and Source_path.
                string reportName = Path.GetFileName(filePathToLoad);
                int hostCount = 0;
                using (XmlReader reader = XmlReader.Create(pathTempMinusNamespaces))
                {
                    // Skips the XML declaration and other leading non-content nodes, so the loop
                    // starts on the root element.
                    reader.MoveToContent();
                    // ReadFrom already leaves the reader on the node after the ReportHost, so only
                    // the else branch calls Read. Calling Read after ReadFrom as well would skip a
                    // ReportHost that directly follows another.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "ReportHost")
                        {
                            //"If the reader is positioned on an element, this method returns a cloned subtree of the nodes that compose 
                            //the element and moves the reader to the EndElement that closes the element.
                            //If you read to the end of the element by calling Read, the XmlReader is positioned on the node after the 
                            //element end tag (the next Element node.)"
                            XElement element = XNode.ReadFrom(reader) as XElement;
                            if (element != null)
                            {
                                // This instance is replaced through the out parameter. On failure
                                // the out value is null and nothing is added.
                                Host reportHostInformation = new();
                                // A host that fails to parse has been logged and is left out.
                                if (this.parseXmlHostElements(element, out reportHostInformation, reportName, includeFilterInformational, includeFilterLow, includeFilterMedium, includeFilterHigh, includeFilterCritical, nessusSetSeverityBasedOnCvssV3BaseScore))
                                {
                                    hostsInFile.Add(reportHostInformation);
                                    hostCount++;
                                }
                            }
                            element = null;
                        }
                        else
                        {
                            reader.Read();
                        }
                    }
                }

                // A null result means an exception was logged and its message given back. An
                // empty collection means the file had no ReportHost elements.
                return hostsInFile;
            }
            catch (Exception ex)
            {
                // Both the short message and the full exception with its stack trace are logged,
                // but only the short message goes back to the caller.
                Log.log.Error(ex.Message);
                Log.log.Error(ex.ToString());
                errorMessage = ex.Message;
                return null;
            }
            finally
            {
                //Delete the temporary file again
                File.Delete(pathTempMinusNamespaces);

            }
        }
        /// <summary>
        /// Builds one Host from a ReportHost element: host properties first, then one Vulnerability
        /// for each ReportItem that passes the severity filters. Any exception inside is logged and
        /// turns into false with a null host, which drops the whole host. Examples are a ReportHost
        /// without a HostProperties child, where the tag sequence is null, or a score text that
        /// Convert.ToDecimal cannot parse.
        /// </summary>
        private bool parseXmlHostElements(XElement hostElement, out Host host, string reportName, bool includeFilterInformational = true, bool includeFilterLow = true, bool includeFilterMedium = true, bool includeFilterHigh = true, bool includeFilterCritical = true, bool nessusSetSeverityBasedOnCvssV3BaseScore = true)
        {
            try
            {
                Host reportHost = new Host();
                var hostPropertyes = hostElement.Element("HostProperties")?.Elements("tag");
                // The name attribute is only the fallback; a hostname tag below overrides it.
                reportHost.Host_name = hostElement.Attribute("name")?.Value;
                // Tag names are matched case-insensitively. When a name repeats, the last tag
                // wins, and tags not listed here are ignored.
                foreach (var listTag in hostPropertyes)
                {
                    if (listTag.Attribute("name")?.Value.ToLower() == "hostname")
                    {
                        reportHost.Host_name = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "host_end")
                    {
                        reportHost.Host_scan_ended = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "host_start")
                    {
                        reportHost.Host_scan_started = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "system-type")
                    {
                        reportHost.System_type = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "operating-system")
                    {
                        reportHost.Operating_system = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "netbios-name")
                    {
                        reportHost.Netbios = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "host-ip")
                    {
                        reportHost.Host_ip = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "mac-address")
                    {
                        reportHost.Mac_address = listTag.Value;
                    }
                    if (listTag.Attribute("name")?.Value.ToLower() == "host-fqdn")
                    {
                        reportHost.Fqdn = listTag.Value;
                    }
                }

                foreach (var listTag in hostElement.Elements("ReportItem"))
                {
                    Vulnerability newVuln = new();
                    newVuln.ReportName = reportName;
                    //Informational, Low, Medium, High, Critical
                    newVuln.Severity = listTag.Attribute("severity")?.Value;
                    // A missing severity attribute becomes Informational here. The numeric mapping
                    // below leaves it as is, since that mapping only matches the digits 0 to 4.
                    if (newVuln.Severity == null )
                    {
                        newVuln.Severity = "Informational";
                        newVuln.Severity_number = 4;
                    }
                    newVuln.Source_tool = "Nessus";
                    newVuln.Source_path = reportName;
                    // Convert.ToInt32 and Convert.ToDecimal turn a null string into 0, so an
                    // absent port or score reads as 0. The invariant culture makes a dot the
                    // decimal separator whatever the machine's locale.
                    newVuln.Port = Convert.ToInt32(listTag.Attribute("port")?.Value);
                    newVuln.Service_name = listTag.Attribute("svc_name")?.Value;
                    newVuln.Protocol = listTag.Attribute("protocol")?.Value;
                    newVuln.Cvss_base_score = Convert.ToDecimal(listTag.Element("cvss_base_score")?.Value, System.Globalization.CultureInfo.InvariantCulture);
                    newVuln.Cvss3_base_score = Convert.ToDecimal(listTag.Element("cvss3_base_score")?.Value, System.Globalization.CultureInfo.InvariantCulture);
                    // The numeric severity is mapped to a label and to a rank that runs the
                    // opposite way, from Critical 0 to Informational 4. A value outside 0 to 4
                    // keeps its raw text and leaves Severity_number untouched. None of the filters
                    // below matches such a value, so it is always kept.
                    if (newVuln.Severity == "0")
                    {
                        newVuln.Severity = "Informational";
                        newVuln.Severity_number = 4;
                    }
                    else if (newVuln.Severity == "1")
                    {
                        newVuln.Severity = "Low";
                        newVuln.Severity_number = 3;
                    }
                    else if (newVuln.Severity == "2")
                    {
                        newVuln.Severity = "Medium";
                        newVuln.Severity_number = 2;
                    }
                    else if (newVuln.Severity == "3")
                    {
                        newVuln.Severity = "High";
                        newVuln.Severity_number = 1;
                    }
                    else if (newVuln.Severity == "4")
                    {
                        newVuln.Severity = "Critical";
                        newVuln.Severity_number = 0;

                    }

                    // When enabled, the CVSS v3 base score overrides the Nessus severity, but only
                    // if a cvss3_base_score element exists. Without that element the mapped
                    // severity stays and an info line is logged.
                    if (nessusSetSeverityBasedOnCvssV3BaseScore)
                    {
                        if (listTag.Element("cvss3_base_score") == null)
                        {
                            Log.log.Info("CVSS V3 Base Score not found for plugin " + listTag.Attribute("pluginName")?.Value + " (Plugin ID: " + listTag.Attribute("pluginID")?.Value + ") , keeping current severity.");
                        }
                        else
                        {
                            string previousSeverityBeforeCvssRecalculate = newVuln.Severity;
                            // The bands are: 9 and up is Critical, 7 to under 9 is High, 4 to
                            // under 7 is Medium, 0.1 to under 4 is Low, and exactly 0 is
                            // Informational. A score between 0 and 0.1, or below 0, matches no
                            // band and keeps the prior severity. For example, severity 2 (Medium)
                            // with a score of 9.8 becomes Critical with rank 0, and the change is
                            // logged.
                            if (newVuln.Cvss3_base_score >= 9)
                            {
                                newVuln.Severity_number = 0;
                                newVuln.Severity = "Critical";
                            }
                            else if (newVuln.Cvss3_base_score >= 7)
                            {
                                newVuln.Severity_number = 1;
                                newVuln.Severity = "High";
                            }
                            else if (newVuln.Cvss3_base_score >= 4)
                            {
                                newVuln.Severity_number = 2;
                                newVuln.Severity = "Medium";
                            }
                            else if (newVuln.Cvss3_base_score >= 0.1M)
                            {
                                newVuln.Severity_number = 3;
                                newVuln.Severity = "Low";
                            }
                            else if (newVuln.Cvss3_base_score == 0)
                            {
                                newVuln.Severity_number = 4;
                                newVuln.Severity = "Informational";
                            }
                            // The labels are compared, not the ranks, so only a real change of
                            // severity is logged.
                            if (previousSeverityBeforeCvssRecalculate != newVuln.Severity)
                            {
                                Log.log.Info("Severity recaluclated for plugin " + listTag.Attribute("pluginName")?.Value + " (Plugin ID: " + listTag.Attribute("pluginID")?.Value + "). Old severity " + previousSeverityBeforeCvssRecalculate + ", new severity " + newVuln.Severity + ".");
                            }
                        }
                    }

                    // Filtering happens after any recalculation, so the flags act on the final
                    // severity. A skipped item is never added to the host, and none of its
                    // remaining fields are read.
                    if (newVuln.Severity == "Informational" && includeFilterInformational == false)
                    {
                        //Not including Informational
                        continue;
                    }
                    else if (newVuln.Severity == "Low" && includeFilterLow == false) 
                    {
                        //Not including Low
                        continue;
                    }
                    else if (newVuln.Severity == "Medium" && includeFilterMedium == false)
                    {
                        //Not including Medium
                        continue;
                    }
                    else if (newVuln.Severity == "High" && includeFilterHigh == false)
                    {
                        //Not including High
                        continue;
                    }
                    else if (newVuln.Severity == "Critical" && includeFilterCritical == false) 
                    {
                        //Not including Critical
                        continue;
                    }

                    newVuln.Plugin_id = listTag.Attribute("pluginID")?.Value;
                    newVuln.Plugin_name = listTag.Attribute("pluginName")?.Value;
                    newVuln.Plugin_family = listTag.Attribute("pluginFamily")?.Value;
                    newVuln.Vulnerability_publication_date = listTag.Element("vuln_publication_date")?.Value;
                    if (listTag.Element("solution") != null)
                    {
                        string solution = string.Empty;
                        var rootElement = listTag.Element("solution");
                        // Descendants lists every nested element, and Elements on that list yields
                        // their child elements. Removing those children detaches each nested
                        // element from its parent, so every listed element keeps only its own
                        // text.
                        List<XElement> elementsToRemove = rootElement.Descendants().ToList();
                        foreach (var element in elementsToRemove.Elements().ToList())
                        {
                            element.Remove();
                        }
                        // ReplaceNodes makes the flattened elements direct children of solution in
                        // document order; each is converted with HtmlToText.ConvertHtml and joined
                        // by new lines. For example, a p element holding Update followed by a b
                        // element holding now ends up as a p with Update and a sibling b with now,
                        // converted as two lines.
                        if (elementsToRemove.Any())
                        {
                            listTag.Element("solution").ReplaceNodes(elementsToRemove);
                            foreach (var item in listTag.Element("solution").Elements())
                            {
                                if (solution == string.Empty)
                                {
                                    solution = HtmlToText.ConvertHtml(item.ToString());
                                }
                                else
                                {
                                    solution = solution + Environment.NewLine + HtmlToText.ConvertHtml(item.ToString());
                                }
                            }
                        }
                        else
                        {
                            // A solution with no child elements is taken as its text unchanged.
                            solution = listTag.Element("solution").Value;
                        }
                        newVuln.Solution = solution;
                    }
                    newVuln.Risk_factor = listTag.Element("risk_factor")?.Value;
                    newVuln.Description = listTag.Element("description")?.Value;
                    newVuln.In_the_news = listTag.Element("in_the_news")?.Value;
                    newVuln.Cpe = listTag.Element("cpe")?.Value;
                    newVuln.Plugin_publication_date = listTag.Element("plugin_publication_date")?.Value;
                    newVuln.Cvss_vector = listTag.Element("cvss_vector")?.Value;
                    newVuln.Cvss_temporal_vector = listTag.Element("cvss_temporal_vector")?.Value;
                    newVuln.Cvss3_vector = listTag.Element("cvss3_vector")?.Value;
                    newVuln.Cvss3_temporal_vector = listTag.Element("cvss3_temporal_vector")?.Value;
                    newVuln.Synopsis = listTag.Element("synopsis")?.Value;
                    newVuln.Plugin_type = listTag.Element("plugin_type")?.Value;
                    newVuln.Patch_publication_date = listTag.Element("patch_publication_date")?.Value;
                    newVuln.Plugin_modification_date = listTag.Element("plugin_modification_date")?.Value;
                    newVuln.Stig_severity = listTag.Element("stig_severity")?.Value;
                    newVuln.Vpr_score = Convert.ToDecimal(listTag.Element("vpr_score")?.Value, System.Globalization.CultureInfo.InvariantCulture);
                    newVuln.Cvss_temporal_score = Convert.ToDecimal(listTag.Element("cvss_temporal_score")?.Value, System.Globalization.CultureInfo.InvariantCulture);
                    newVuln.Cvss3_temporal_score = Convert.ToDecimal(listTag.Element("cvss3_temporal_score")?.Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Every cve element is joined in document order with Environment.NewLine; the
                    // empty-string start lets the first value go in without a leading new line.
                    // For example, two entries give the first, a new line, then the second. The
                    // osvdb and bid blocks below build their fields the same way.
                    if (listTag.Element("cve") != null)
                    {
                        if (newVuln.Cve_numbers == null)
                        {
                            newVuln.Cve_numbers = string.Empty;
                        }
                        foreach (var item in listTag.Elements("cve"))
                        {
                            string currentValue = newVuln.Cve_numbers;
                            if (currentValue == string.Empty)
                            {
                                newVuln.Cve_numbers = item.Value;
                            }
                            else
                            {
                                newVuln.Cve_numbers = currentValue + Environment.NewLine + item.Value;
                            }
                        }
                    }

                    if (listTag.Element("osvdb") != null)
                    {
                        if (newVuln.Osvdb_numbers == null)
                        {
                            newVuln.Osvdb_numbers = string.Empty;
                        }
                        foreach (var item in listTag.Elements("osvdb"))
                        {
                            string currentValue = newVuln.Osvdb_numbers;
                            if (currentValue == string.Empty)
                            {
                                newVuln.Osvdb_numbers = item.Value;
                            }
                            else
                            {
                                newVuln.Osvdb_numbers = currentValue + Environment.NewLine + item.Value;
                            }
                        }
                    }
                    if (listTag.Element("bid") != null)
                    {
                        if (newVuln.Bid_numbers == null)
                        {
                            newVuln.Bid_numbers = string.Empty;
                        }
                        foreach (var item in listTag.Elements("bid"))
                        {
                            string currentValue = newVuln.Bid_numbers;
                            if (currentValue == string.Empty)
                            {
                                newVuln.Bid_numbers = item.Value;
                            }
                            else
                            {
                                newVuln.Bid_numbers = currentValue + Environment.NewLine + item.Value;
                            }
                        }
                    }
                    newVuln.Plugin_version = listTag.Element("plugin_version")?.Value;
                    newVuln.Exploit_available = listTag.Element("exploit_available")?.Value;
                    newVuln.Exploited_by_nessus = listTag.Element("exploited_by_nessus")?.Value;
                    newVuln.Exploited_by_malware = listTag.Element("exploited_by_malware")?.Value;
                    newVuln.Exploit_framework_core = listTag.Element("exploit_framework_core")?.Value;
                    newVuln.Exploit_framework_metasploit = listTag.Element("exploit_framework_metasploit")?.Value;
                    newVuln.Exploitability_ease = listTag.Element("exploitability_ease")?.Value;
                    newVuln.Metasploit_name = listTag.Element("metasploit_name")?.Value;
                    // The null-conditional operator yields null for a missing element before Trim
                    // is reached; a present element has its surrounding white space removed.
                    newVuln.Plugin_output = listTag.Element("plugin_output")?.Value.Trim();
                    newVuln.See_also = listTag.Element("see_also")?.Value;
                    newVuln.Exploit_framework_canvas = listTag.Element("exploit_framework_canvas")?.Value;
                    newVuln.Canvas_package = listTag.Element("canvas_package")?.Value;
                    //attribs for older compliance check reports (pre 10.*)
                    newVuln.Compliance_info = listTag.Element("compliance-info")?.Value.Trim();
                    newVuln.Compliance_result = listTag.Element("compliance-result")?.Value;
                    newVuln.Compliance_actual_value = listTag.Element("compliance-actual-value")?.Value;
                    newVuln.Compliance_check_id = listTag.Element("compliance-check-id")?.Value;
                    newVuln.Compliance_audit_file = listTag.Element("compliance-audit-file")?.Value;
                    newVuln.Compliance_check_name = listTag.Element("compliance-check-name")?.Value;
                    newVuln.Compliance_policy_value = listTag.Element("compliance-policy-value")?.Value;
                    newVuln.Compliance_solution = listTag.Element("compliance-solution")?.Value;
                    newVuln.Compliance_reference = listTag.Element("compliance-reference")?.Value;
                    newVuln.Compliance_see_also = listTag.Element("compliance-see-also")?.Value;
                    // The compliance solution goes after the standard solution on a new line. It
                    // is used alone when there is no standard solution.
                    if (listTag.Element("compliance-solution")?.Value != null)
                    {
                        if (string.IsNullOrEmpty(newVuln.Solution))
                        {
                            newVuln.Solution = listTag.Element("compliance-solution")?.Value;
                        }
                        else
                        {
                            newVuln.Solution = newVuln.Solution + Environment.NewLine + listTag.Element("compliance-solution")?.Value;
                        }
                    }
                    // compliance-see-also is merged into See_also the same way, placed after any
                    // standard see_also text.
                    if (listTag.Element("compliance-see-also")?.Value != null)
                    {
                        if (string.IsNullOrEmpty(newVuln.See_also))
                        {
                            newVuln.See_also = listTag.Element("compliance-see-also")?.Value;
                        }
                        else
                        {
                            newVuln.See_also = newVuln.See_also + Environment.NewLine + listTag.Element("compliance-see-also")?.Value;
                        }
                    }

                    // Copied only after all host tags were read, so each finding carries the
                    // hostname tag if there is one, or else the name attribute.
                    newVuln.Host_name = reportHost.Host_name;
                    reportHost.AddVulnerability(newVuln);
                }

                host = reportHost;
                return true;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                Log.log.Error(ex.ToString());
                host = null;
                return false;
            }
        }

        /// <summary>
        /// Removes all namespaces with distincit names to avoid validation errors, has to be done to the xdocument
        /// and there is no support for Qulify namespaces
        /// </summary>
        /// <param name="document"></param>
        private static void removeNamespaces(XDocument document)
        {
            // Drops every namespace declaration attribute, root included, and then renames each
            // element to its local name. After this, lookups by plain names such as ReportHost
            // match whatever namespace the element had.
            var elements = document.Descendants();
            elements.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();

            foreach (XElement element in elements)
            {
                element.Name = element.Name.LocalName;
            }
        }
    }
}
