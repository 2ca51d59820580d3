/*
 * Reads a comma-separated export with TextFieldParser, discards the first row as a header, and
 * turns every later row into a Vulnerability under a Host keyed by IP address. Five include flags,
 * all true by default, drop rows whose severity code "0" to "4" is switched off before any host is
 * created for them. readRow reuses a host already holding that IP or creates one with createHost,
 * and createVulnerability maps the columns and the severity code. Any exception is logged and
 * reported through errorMessage, and null is returned, so rows read before the failure are
 * discarded.
 */
using Microsoft.VisualBasic.FileIO;
using DrateZa.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace DrateZa.Parsers
{
    public class NcatsParser
    {
        /// <summary>
        /// Hosts appear in the order their IP first occurs among rows kept by the filters. An IP
        /// whose rows are all filtered out produces no host.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage,
            bool includeFilterInformational = true, bool includeFilterLow = true, bool includeFilterMedium = true, bool includeFilterHigh = true,
            bool includeFilterCritical = true)
        {
            System.Collections.ObjectModel.ObservableCollection<Host> hosts = new System.Collections.ObjectModel.ObservableCollection<Host>();
            errorMessage = "";
            try
            {
                // The using block disposes the parser and closes the file, even when a row throws
                // mid-way.
                using (TextFieldParser tfp = new TextFieldParser(filePathToLoad))
                {
                    tfp.TextFieldType = FieldType.Delimited;
                    tfp.SetDelimiters(",");

                    // The flag is cleared on the first pass, so exactly one row is skipped. A file
                    // holding only a header returns an empty collection.
                    bool ignoreHeaderRow = true;
                    while (!tfp.EndOfData)
                    {
                        if (ignoreHeaderRow == false)
                        {
                            string[] csvRow = tfp.ReadFields();
                            // The value is recomputed for each row, but it is the same file name
                            // every time.
                            string reportName = System.IO.Path.GetFileName(filePathToLoad);
                            readRow(csvRow, hosts, reportName, includeFilterInformational , includeFilterLow , includeFilterMedium , includeFilterHigh , includeFilterCritical );
                        }
                        else
                        {
                            ignoreHeaderRow = false;
                            tfp.ReadFields();
                        }

                    }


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
        /// Reads columns 0 and 2 to 14, so a row with fewer than 15 fields throws and aborts the
        /// import. A severity code outside "0" to "4" matches no filter and is always kept.
        /// </summary>
        private void readRow(string[] csvRow, System.Collections.ObjectModel.ObservableCollection<Host> hosts, string reportName,
             bool includeFilterInformational = true, bool includeFilterLow = true, bool includeFilterMedium = true, bool includeFilterHigh = true,
            bool includeFilterCritical = true)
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
            // Filtering happens before the host lookup, so a dropped row neither adds a finding
            // nor creates an empty host.
            if (severity== "0" && !includeFilterInformational )
            {
                return;
            }
            else if(severity == "1" && !includeFilterLow)
            {
                return;
            }
            else if (severity == "2" && !includeFilterMedium)
            {
                return;
            }
            else if (severity == "3" && !includeFilterHigh)
            {
                return;
            }
            else if(severity == "4" && !includeFilterCritical)
            {
                return;
            }
            bool found = false;

            // Every host with an equal IP string gets the finding; the loop does not break after
            // the first match.
            foreach (Host host in hosts)
            {
                if (host.Host_ip == ip_address)
                {
                    host.AddVulnerability(createVulnerability(owner, ip_address, port, severity, initial_detection, latest_detection, age_days, cvss_base_score, cve, name, description, solution, source, plugin_id, reportName));
                    found = true;
                }
            }
            // Need to add host if it wasn't found before adding vulnerability
            if (!found)
            {
                Host host = createHost(owner, ip_address);
                host.AddVulnerability(createVulnerability(owner, ip_address, port, severity, initial_detection, latest_detection, age_days, cvss_base_score, cve, name, description, solution, source, plugin_id, reportName));
                hosts.Add(host);
            }
        }

        /// <summary>
        /// Column 13 goes to Source_path here, while the tool name is fixed. The same severity
        /// mapping applies: "0" to "4" become Informational to Critical, with numbers 4 down to 0.
        /// </summary>
        private Vulnerability createVulnerability(string owner, string ip, string port, string severity, string initial_detection, string latest_detection, string age_days, string cvss_base_score, string cve, string name, string description, string solution, string source, string plugin_id, string reportName)
        {
            Vulnerability vulnerability = new Vulnerability();
            vulnerability.ReportName = reportName;
            vulnerability.Host_name = ip;
            // An empty or non-numeric port cell throws here, and the exception ends the whole
            // import through ImportFile's catch.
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

            // The one score column fills both CVSS fields; it is read with a dot as decimal mark
            // whatever the locale, and a blank cell gives 0.
            decimal.TryParse(cvss_base_score, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal cvss_base_value);
            vulnerability.Cvss_base_score = cvss_base_value;
            vulnerability.Cvss3_base_score = cvss_base_value;
            vulnerability.Cve_numbers = cve;
            vulnerability.Plugin_name = name;
            vulnerability.Synopsis = description;
            vulnerability.Description = description;
            vulnerability.Solution = solution;
            vulnerability.Source_path = source;
            vulnerability.Plugin_id = plugin_id;
            vulnerability.Source_tool = "NCATS";
            return vulnerability;
        }
        /// <summary>
        /// owner is not used. The host is both identified and named by its IP.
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
