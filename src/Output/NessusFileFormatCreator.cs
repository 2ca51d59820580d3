/*
 * Turns a flat list of per-finding rows into an XML report file with a NessusClientData_v2 root
 * and writes it to disk. CreateNessusFileFormat first groups the rows by Host_name into Host
 * objects, each holding one Vulnerability per row. It then builds Report, ReportHost and
 * ReportItem elements through createNessusReportXml, createNessusHostXml and createNessusVulnXml.
 * getXElement is the shared helper that keeps null strings away from XElement.Value. Exceptions
 * raised while building or writing are logged and turned into the returned status text.
 */
using DrateZa.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DrateZa.Output
{
    public class NessusFileFormatCreator
    {
        /// <summary>
        /// Reports its outcome only through the returned string, either "Data exported successfully
        /// to " plus the path or "An error occurred: " plus the exception message. A null list
        /// fails inside the try and ends as that error text.
        /// </summary>
        public string CreateNessusFileFormat(List<HostVulnerabilityItem> list, string targetFile)
        {
            try
            {
                var hosts = new List<Host>();
                // Rows with the same Host_name merge into one Host. Rows with a null Host_name
                // form their own group, and that null later reaches the ReportHost name attribute,
                // whose XAttribute constructor rejects null and fails the export.
                var uniqueHostNames = list.Select(x => x.Host_name).Distinct().ToList();
                foreach (var hostName in uniqueHostNames)
                {
                    // This query is lazy and scans the whole list again for each host, so the work
                    // grows with the number of hosts times the number of rows.
                    var generalHostInfoItem = list.Where(x => x.Host_name == hostName);

                    var host = new Host();
                    host.Host_name = hostName;
                    foreach (var item in generalHostInfoItem)
                    {
                        // Each host-level field is overwritten by every row of the group, so the
                        // last row's values win. For example, if two rows for the same name carry
                        // different IPs, only the second IP is written.
                        host.Host_ip = item.Host_ip;
                        host.Operating_system = item.Operating_system;
                        host.Mac_address = item.Mac_address;
                        host.System_type = item.System_type;
                        host.Netbios = item.Netbios;
                        host.Fqdn = item.Fqdn;
                        host.Host_scan_started = item.Host_scan_started;
                        host.Host_scan_ended = item.Host_scan_ended;

                        // Each row becomes its own finding, and no duplicates are removed. Three
                        // rows for one host give three ReportItem elements.
                        var vulnerability = new Vulnerability();
                        vulnerability.SetFromHostVulnerabilityItem(item);
                        host.Vulnerabilities.Add(vulnerability);
                    }
                    hosts.Add(host);

                }
                // Nesting is root, then one Report, then one ReportHost per Host, and the Report
                // is attached to the root only after all its hosts are added.
                XElement xml = new XElement("NessusClientData_v2");
                XElement reportXml = createNessusReportXml();
                foreach (Host host in hosts)
                {
                    reportXml.Add(createNessusHostXml(host));
                }

                xml.Add(reportXml);


                // XElement.ToString does not emit an XML declaration, so one is prepended by hand.
                // WriteAllText replaces any existing file at targetFile.
                File.WriteAllText(targetFile, "<?xml version=\"1.0\" ?>" + Environment.NewLine + xml.ToString());
                return "Data exported successfully to " + targetFile;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                return "An error occurred: " + ex.Message;
            }

        }

        private XElement createNessusReportXml()
        {
            XElement report = new XElement("Report");
            // The report name is the fixed text followed directly by the local export time in
            // year-month-day, 24-hour format, so two exports in the same second get the same name.
            XAttribute attribute = new XAttribute("name", "MeldeVex report" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.Add(attribute);
            return report;
        }

        private XElement createNessusHostXml(Host host)
        {
            // The host's name attribute comes straight from Host_name and is the key by which the
            // hosts were grouped.
            XElement reportHost = new XElement("ReportHost");
            XAttribute attribute = new XAttribute("name", host.Host_name);
            reportHost.Add(attribute);

            XElement hostPropXml = new XElement("HostProperties");
            {
                // Eight tag elements are written in this fixed order, each identified by its name
                // attribute, with the Host value as text.
                XElement tag = new XElement("tag");
                attribute = new XAttribute("name", "HOST_END");
                tag.Add(attribute);
                // As in getXElement, a null property is written as an empty tag.
                tag.Value = host.Host_scan_ended ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "HOST_START");
                tag.Add(attribute);
                tag.Value = host.Host_scan_started ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "system-type");
                tag.Add(attribute);
                tag.Value = host.System_type ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "operating-system");
                tag.Add(attribute);
                tag.Value = host.Operating_system ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "netbios-name");
                tag.Add(attribute);
                tag.Value = host.Netbios ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "host-ip");
                tag.Add(attribute);
                tag.Value = host.Host_ip ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "mac-address");
                tag.Add(attribute);
                tag.Value = host.Mac_address ?? string.Empty;
                hostPropXml.Add(tag);
                tag = new XElement("tag");
                attribute = new XAttribute("name", "host-fqdn");
                tag.Add(attribute);
                tag.Value = host.Fqdn ?? string.Empty;
                hostPropXml.Add(tag);
            }
            reportHost.Add(hostPropXml);
            // The findings follow HostProperties in the same order as their rows in the input
            // list.
            foreach (var vuln in host.Vulnerabilities)
            {
                reportHost.Add(createNessusVulnXml(vuln));
            }
            return reportHost;
        }
        /// <summary>
        /// Setting XElement.Value to null throws ArgumentNullException, so null is mapped to an
        /// empty string, giving an empty element rather than a missing one.
        /// </summary>
        private XElement getXElement(string name, string value)
        {
            XElement elem = new XElement(name);
            elem.Value = (value == null) ? string.Empty : value;
            return elem;
        }
        private XElement createNessusVulnXml(Vulnerability vuln)
        {
            XElement report = new XElement("ReportItem");
            XAttribute attribute;
            {
                // The attribute values are passed without a null check. A null string in any of
                // them makes the XAttribute constructor throw, and the whole export then ends in
                // the catch of CreateNessusFileFormat.
                attribute = new XAttribute("port", vuln.Port);
                report.Add(attribute);
                attribute = new XAttribute("svc_name", vuln.Service_name);
                report.Add(attribute);
                attribute = new XAttribute("protocol", vuln.Protocol);
                report.Add(attribute);
                // The stored number is inverted before writing. Severity_number 0 becomes 4, 1
                // becomes 3, and 4 becomes 0.
                var severity = 4 - vuln.Severity_number;
                attribute = new XAttribute("severity", severity);
                report.Add(attribute);
                attribute = new XAttribute("pluginID", vuln.Plugin_id);
                report.Add(attribute);
                attribute = new XAttribute("pluginName", vuln.Plugin_name);
                report.Add(attribute);
                attribute = new XAttribute("pluginFamily", vuln.Plugin_family);
                report.Add(attribute);
                // Text fields go through getXElement, so a null value still produces its element,
                // only empty.
                report.Add(getXElement("vuln_publication_date", vuln.Vulnerability_publication_date));
                report.Add(getXElement("solution", vuln.Solution));
                report.Add(getXElement("description", vuln.Description));
                report.Add(getXElement("risk_factor", vuln.Risk_factor));
                report.Add(getXElement("plugin_publication_date", vuln.Plugin_publication_date));
                report.Add(getXElement("cvss_vector", vuln.Cvss_vector));
                report.Add(getXElement("cvss_temporal_vector", vuln.Cvss_temporal_vector));
                report.Add(getXElement("cvss3_vector", vuln.Cvss3_vector));
                report.Add(getXElement("cvss3_temporal_vector", vuln.Cvss3_temporal_vector));
                report.Add(getXElement("synopsis", vuln.Synopsis));
                report.Add(getXElement("plugin_type", vuln.Plugin_type));
                report.Add(getXElement("patch_publication_date", vuln.Patch_publication_date));
                report.Add(getXElement("plugin_modification_date", vuln.Plugin_modification_date));
                report.Add(getXElement("stig_severity", vuln.Stig_severity));
                // The numeric scores are written with a dot as decimal mark, whatever the
                // current culture.
                report.Add(getXElement("vpr_score", vuln.Vpr_score.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                report.Add(getXElement("cvss_base_score", vuln.Cvss_base_score.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                report.Add(getXElement("cvss3_base_score", vuln.Cvss3_base_score.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                report.Add(getXElement("cvss_temporal_score", vuln.Cvss_temporal_score.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                report.Add(getXElement("cvss3_temporal_score", vuln.Cvss3_temporal_score.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // Each line of Cve_numbers becomes its own cve element. With
                // StringSplitOptions.None an empty string still yields one empty element, and
                // blank lines in between are kept as empty elements. A null value, a finding that had
                // none, is written as one empty element like an empty string.
                var cveArr = (vuln.Cve_numbers ?? string.Empty).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (string cve in cveArr)
                {
                    report.Add(getXElement("cve", cve));
                }
                // osvdb and bid values are split the same way as the cve values, so each produces
                // at least one element.
                var osvdbArr = (vuln.Osvdb_numbers ?? string.Empty).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (string osvdb in osvdbArr)
                {
                    report.Add(getXElement("osvdb", osvdb));
                }
                var bidArr = (vuln.Bid_numbers ?? string.Empty).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (string bid in bidArr)
                {
                    report.Add(getXElement("bid", bid));
                }
                // The elements are emitted in the order of these Add calls, so reordering the
                // calls changes the element order in the file.
                report.Add(getXElement("plugin_version", vuln.Plugin_version));
                report.Add(getXElement("exploit_available", vuln.Exploit_available));
                report.Add(getXElement("exploited_by_nessus", vuln.Exploited_by_nessus));
                report.Add(getXElement("exploit_framework_metasploit", vuln.Exploit_framework_metasploit));
                report.Add(getXElement("exploitability_ease", vuln.Exploitability_ease));
                report.Add(getXElement("plugin_output", vuln.Plugin_output));
                report.Add(getXElement("see_also", vuln.See_also));
                report.Add(getXElement("exploit_framework_canvas", vuln.Exploit_framework_canvas));
                report.Add(getXElement("canvas_package", vuln.Canvas_package));
                report.Add(getXElement("metasploit_name", vuln.Metasploit_name));
                report.Add(getXElement("compliance-info", vuln.Compliance_info));
                report.Add(getXElement("compliance-result", vuln.Compliance_result));
                report.Add(getXElement("compliance-actual-value", vuln.Compliance_actual_value));
                report.Add(getXElement("compliance-audit-file", vuln.Compliance_audit_file));
                report.Add(getXElement("compliance-policy-value", vuln.Compliance_policy_value));
                report.Add(getXElement("compliance-check-name", vuln.Compliance_check_name));
                report.Add(getXElement("compliance-solution", vuln.Compliance_solution));
                report.Add(getXElement("compliance-reference", vuln.Compliance_reference));
                report.Add(getXElement("compliance-see-also", vuln.Compliance_see_also));
            }

            // The returned element is added to its ReportHost by createNessusHostXml.
            return report;
        }
    }
}
