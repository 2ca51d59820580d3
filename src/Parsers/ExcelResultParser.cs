/*
 * Reads vulnerability scan results from the first worksheet of an .xlsx workbook and groups them
 * into hosts, each holding the vulnerabilities found on it. ImportFile calls readAsDataTable,
 * which turns the sheet into a DataTable of string columns named by the header row, using
 * GetColumnName, GetColumnIndexFromName and GetValue to place and read each cell. ImportFile then
 * walks every data row, copies each recognised column into an instance field, applies the severity
 * filters, and calls createHost and createVulnerability. Those two methods build objects from
 * whatever the fields hold at that moment. The fields therefore act as a per-row scratch area
 * shared by all these instance methods, and they must be filled for a row before the factory
 * methods run.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DrateZa.Parsers
{
    /// <summary>
    /// Instances keep state between rows: the fields below are overwritten as each row is read and
    /// are never cleared. A field whose column is absent from the sheet keeps its initial empty
    /// value, or whatever an earlier ImportFile call on the same instance left in it.
    /// </summary>
    public class ExcelResultParser
    {
        /// <summary>
        /// Host attributes of the row being processed. createHost copies them only for the first
        /// kept row of each IP, so values from later rows of the same IP never reach the host.
        /// </summary>
        String host_ip = String.Empty;
        String host_name = String.Empty;
        String system_type = String.Empty;
        String mac_address = String.Empty;
        String fqdn = String.Empty;
        String netbios = String.Empty;
        String operating_system = String.Empty;
        String host_scan_started = String.Empty;
        String host_scan_started_iso = String.Empty;
        String host_scan_ended = String.Empty;
        String host_scan_ended_iso = String.Empty;
        /// <summary>
        /// Filled from a column whose header is literally "Report Name", not from a settings value
        /// like the other columns.
        /// </summary>
        String reportName = String.Empty;
        String vSeverity = String.Empty;
        /// <summary>
        /// Drives the severity filter in ImportFile. If a cell cannot be parsed as an integer, this
        /// field is left as it was, so the row inherits the previous row's number, or 0 for the
        /// first row of a new instance.
        /// </summary>
        int vSeverity_number;
        /// <summary>
        /// Unlike the severity number, a failed parse sets this to 0, because TryParse writes 0 to
        /// its out argument and that local is assigned again after the check.
        /// </summary>
        int vPort;
        string vProtocol = String.Empty;
        String vService_name = String.Empty;
        String vSynopsis = String.Empty;
        String vDescription = String.Empty;
        String vSolution = String.Empty;
        String vCve_numbers = String.Empty;
        String vBid_numbers = String.Empty;
        String vOsvdb_numbers = String.Empty;
        String vRisk_factor = String.Empty;
        String vStig_severity = String.Empty;
        String vCvss_vector = String.Empty;
        /// <summary>
        /// The four CVSS scores are parsed with the invariant culture. As with the port, an empty
        /// or unparseable cell stores 0.
        /// </summary>
        decimal vCvss_base_score;
        decimal vCvss_temporal_score;
        String vCvss_temporal_vector = String.Empty;
        String vCvss3_vector = String.Empty;
        decimal vCvss3_base_score;
        decimal vCvss3_temporal_score;
        String vCvss3_temporal_vector = String.Empty;
        String vVulnerability_publication_date = String.Empty;
        string vPatch_publication_date = String.Empty;
        String vLocation = String.Empty;
        String vPath = String.Empty;
        String vResponse = String.Empty;
        String vRequest = String.Empty;
        String vIssueBackground = String.Empty;
        String vIssueDetail = String.Empty;
        String vRemediationBackground = String.Empty;
        String vRemediationDetail = String.Empty;
        String vConfidence = String.Empty;
        String vSerialNumber = String.Empty;
        String vType = String.Empty;
        String vName = String.Empty;
        String vVulnerabilityClassifications = String.Empty;
        String vSee_also = String.Empty;
        String vPlugin_output = String.Empty;
        String vPlugin_id = String.Empty;
        String vPlugin_name = String.Empty;
        String vPlugin_family = String.Empty;
        String vPlugin_type = String.Empty;
        String vPlugin_version = String.Empty;
        String vPlugin_publication_date = String.Empty;
        String vPlugin_modification_date = String.Empty;
        String vCompliance_info = String.Empty;
        String vCompliance_result = String.Empty;
        String vCompliance_actual_value = String.Empty;
        String vCompliance_check_name = String.Empty;
        String vCompliance_check_id = String.Empty;
        String vCompliance_audit_file = String.Empty;
        String vCompliance_policy_value = String.Empty;
        String vExploit_available = String.Empty;
        String vExploitability_ease = String.Empty;
        String vExploit_framework_metasploit = String.Empty;
        String vMetasploit_name = String.Empty;
        String vExploit_framework_canvas = String.Empty;
        String vCanvas_package = String.Empty;
        String vVulnerability_fixed = String.Empty;
        String vVulnerability_fixed_date = String.Empty;
        String vInTheNews = String.Empty;
        String vCpe = String.Empty;
        String vMergeHistory = String.Empty;
        /// <summary>
        /// Matched case-insensitively, so headers "Source Tool" and "SOURCE TOOL" both land here.
        /// </summary>
        String vSource_tool = String.Empty;

        /// <summary>
        /// Returns a new collection on each call, empty when the file cannot be read; in that case
        /// errorMessage carries the exception message from readAsDataTable, and otherwise it is
        /// empty. The five flags choose which severity numbers are kept: 4 informational, 3 low, 2
        /// medium, 1 high and 0 critical. Rows with any other severity number are always kept. An
        /// empty collection with an empty errorMessage means the sheet was read but yielded no kept
        /// rows.
        /// </summary>
        public ObservableCollection<Host> ImportFile(string filePathToLoad, out string errorMessage, bool includeFilterInformational = true, bool includeFilterLow = true, bool includeFilterMedium = true, bool includeFilterHigh = true, bool includeFilterCritical = true)
        {
            // An out parameter must be assigned before the method can return; readAsDataTable
            // overwrites this value on the next line.
            errorMessage = String.Empty;

            DataTable data = readAsDataTable(filePathToLoad, out errorMessage);
            ObservableCollection<Host> hostList = new ObservableCollection<Host>();
            // A null table means reading or parsing the workbook threw, and errorMessage has
            // already been set by readAsDataTable.
            if (data == null)
            {
                return hostList;
            }
            List<DataRow> excelRows = data.AsEnumerable().ToList();
            foreach (DataRow row in excelRows)
            {
                // Every column is visited for every row. Cells that were empty in the sheet hold
                // DBNull, whose ToString gives an empty string, so matched string fields are reset
                // to "" instead of keeping the previous row's text.
                foreach (DataColumn dc in data.Columns)
                {
                    String value = row[dc].ToString();

                    #region Parse Host attributes
                    // Matching uses String.Equals, an exact, case-sensitive ordinal comparison
                    // with header names held in application settings. A header with different case
                    // or spelling matches no branch, and its values are ignored without any
                    // message. Because this is an else-if chain, the first branch whose setting
                    // equals the header takes the value. Header text has already been trimmed by
                    // GetValue, so surrounding spaces in the sheet do not stop a match.
                    if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameHost_ip))
                    {
                        host_ip = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameHost_name))
                    {
                        host_name = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSystem_type))
                    {
                        system_type = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameMac_address))
                    {
                        mac_address = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameFqdn))
                    {
                        fqdn = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameNetbios))
                    {
                        netbios = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameOperating_system))
                    {
                        operating_system = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameHost_scan_started))
                    {
                        host_scan_started = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameHost_scan_started_iso))
                    {
                        host_scan_started_iso = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameHost_scan_ended))
                    {
                        host_scan_ended = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameHost_scan_ended_iso))
                    {
                        host_scan_ended_iso = value;
                    }
                    #endregion

                    #region Parse Vulnerability attributes
                    else if (dc.ColumnName.Equals("Report Name"))
                    {
                        reportName = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSeverity))
                    {
                        vSeverity = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSeverity_number))
                    {
                        // This local shadows the field of the same name; only a successful parse
                        // is copied into the field through this.
                        Int32 vSeverity_number = 0;
                        // Int32.TryParse uses the current culture and the integer style, so "3"
                        // gives 3, while "3.0" or an empty cell fails and is logged below.
                        if (Int32.TryParse(value, out vSeverity_number))
                        {
                            this.vSeverity_number = vSeverity_number;
                        }
                        else
                        {
                            // An empty severity cell also ends up here, so each such row writes
                            // one error to the log while the field keeps its previous value.
                            Log.log.Error("Error parsing severityNumber. The text: " + value + " can not be converted to an integer");
                        }
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePort))
                    {
                        Int32 vPort = 0;
                        if (Int32.TryParse(value, out vPort))
                        {
                            this.vPort = vPort;
                        }
                        else
                        {
                            Log.log.Error("Error parsing Port. The text: " + value + " can not be converted to an integer");
                        }
                        // The local is stored whatever the outcome, so an empty or unparseable
                        // port cell, such as "https", sets the port to 0.
                        this.vPort = vPort;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameProtocol))
                    {
                        vProtocol = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameService_name))
                    {
                        vService_name = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSynopsis))
                    {
                        vSynopsis = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameDescription))
                    {
                        vDescription = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSolution))
                    {
                        vSolution = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCve_numbers))
                    {
                        vCve_numbers = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameBid_numbers))
                    {
                        vBid_numbers = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameOsvdb_numbers))
                    {
                        vOsvdb_numbers = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameRisk_factor))
                    {
                        vRisk_factor = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameStig_severity))
                    {
                        vStig_severity = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss_vector))
                    {
                        vCvss_vector = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss_temporal_vector))
                    {
                        vCvss_temporal_vector = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss_base_score))
                    {
                        decimal vCvss_base_score = default(decimal);
                        // NumberStyles.Any with InvariantCulture reads a period as the decimal
                        // separator on every machine, so "7.5" gives 7.5 whatever the user's
                        // regional settings.
                        if (Decimal.TryParse(value, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out vCvss_base_score))
                        {
                            this.vCvss_base_score = vCvss_base_score;
                        }
                        else
                        {
                            Log.log.Error("Error parsing CVSS Base Score. The text: " + value + " can not be converted to a decimal value");
                        }
                        // Assigned after the check like the port, so a failed parse leaves 0
                        // rather than the previous row's score.
                        this.vCvss_base_score = vCvss_base_score;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss_temporal_score))
                    {
                        decimal vCvss_temporal_score = default(decimal);
                        if (Decimal.TryParse(value, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out vCvss_temporal_score))
                        {
                            this.vCvss_temporal_score = vCvss_temporal_score;
                        }
                        else
                        {
                            Log.log.Error("Error parsing CVSS Temporal Score. The text: " + value + " can not be converted to a decimal value");
                        }
                        this.vCvss_temporal_score = vCvss_temporal_score;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss3_vector))
                    {
                        vCvss3_vector = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss3_temporal_vector))
                    {
                        vCvss3_temporal_vector = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss3_base_score))
                    {
                        decimal vCvss3_base_score = default(decimal);
                        // CVSS3 scores use the same parse, log and assign pattern as the CVSS
                        // scores above, so an empty CVSS3 cell stores 0.
                        if (Decimal.TryParse(value, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out vCvss3_base_score))
                        {
                            this.vCvss3_base_score = vCvss3_base_score;
                        }
                        else
                        {
                            Log.log.Error("Error parsing CVSS3 Base Score. The text: " + value + " can not be converted to a decimal value");
                        }
                        this.vCvss3_base_score = vCvss3_base_score;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCvss3_temporal_score))
                    {
                        decimal vCvss3_temporal_score = default(decimal);
                        if (Decimal.TryParse(value, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out vCvss3_temporal_score))
                        {
                            this.vCvss3_temporal_score = vCvss3_temporal_score;
                        }
                        else
                        {
                            Log.log.Error("Error parsing CVSS3 Temporal Score. The text: " + value + " can not be converted to a decimal value");
                        }
                        this.vCvss3_temporal_score = vCvss3_temporal_score;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameVulnerability_publication_date))
                    {
                        vVulnerability_publication_date = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePatch_publication_date))
                    {
                        vPatch_publication_date = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameLocation))
                    {
                        vLocation = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePath))
                    {
                        vPath = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameResponse))
                    {
                        vResponse = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameRequest))
                    {
                        vRequest = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameIssueBackground))
                    {
                        vIssueBackground = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameIssueDetail))
                    {
                        vIssueDetail = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameRemediationBackground))
                    {
                        vRemediationBackground = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameRemediationDetail))
                    {
                        vRemediationDetail = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameConfidence))
                    {
                        vConfidence = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSerialNumber))
                    {
                        vSerialNumber = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameType))
                    {
                        vType = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameName))
                    {
                        vName = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameVulnerabilityClassifications))
                    {
                        vVulnerabilityClassifications = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameSee_also))
                    {
                        vSee_also = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_output))
                    {
                        vPlugin_output = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_id))
                    {
                        vPlugin_id = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_name))
                    {
                        vPlugin_name = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_family))
                    {
                        vPlugin_family = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_type))
                    {
                        vPlugin_type = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_version))
                    {
                        vPlugin_version = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_publication_date))
                    {
                        vPlugin_publication_date = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNamePlugin_modification_date))
                    {
                        vPlugin_modification_date = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_info))
                    {
                        vCompliance_info = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_result))
                    {
                        vCompliance_result = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_actual_value))
                    {
                        vCompliance_actual_value = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_check_name))
                    {
                        vCompliance_check_name = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_check_id))
                    {
                        vCompliance_check_id = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_audit_file))
                    {
                        vCompliance_audit_file = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCompliance_policy_value))
                    {
                        vCompliance_policy_value = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameExploit_available))
                    {
                        vExploit_available = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameExploitability_ease))
                    {
                        vExploitability_ease = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameExploit_framework_metasploit))
                    {
                        vExploit_framework_metasploit = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameMetasploit_name))
                    {
                        vMetasploit_name = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameExploit_framework_canvas))
                    {
                        vExploit_framework_canvas = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCanvas_package))
                    {
                        vCanvas_package = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameVulnerability_fixed))
                    {
                        vVulnerability_fixed = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameVulnerability_fixed_date))
                    {
                        vVulnerability_fixed_date = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameInTheNews))
                    {
                        vInTheNews = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameCpe))
                    {
                        vCpe = value;
                    }
                    else if (dc.ColumnName.Equals(Properties.Settings.Default.ExportToExcelColumnNameMergeHistory))
                    {
                        vMergeHistory = value;
                    }

                    else if (dc.ColumnName.ToLower().Equals("source tool"))
                    {
                        // ToLower makes this the only case-insensitive header match in the chain;
                        // it is tested last, so any earlier branch whose setting equals this
                        // header text takes the value first.
                        vSource_tool = value;
                    }
                    #endregion
                }

                // Inside a switch that sits within a foreach, continue moves on to the next row
                // and skips host lookup and vulnerability creation, while break only leaves the
                // switch and lets the row through. For example, with includeFilterLow false, a row
                // with severity number 3 is dropped, and a row with 5 reaches default and is kept.
                // A host whose rows are all filtered out never appears in the result.
                switch (vSeverity_number)
                {
                    case 4:
                        if (!includeFilterInformational)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }

                    case 3:
                        if (!includeFilterLow)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }

                    case 2:
                        if (!includeFilterMedium)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }

                    case 1:
                        if (!includeFilterHigh)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }

                    case 0:
                        if (!includeFilterCritical)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }

                    default:
                        break;
                }

                // Tracks whether the host came from the list, so a new host is appended only once,
                // after its first vulnerability is attached.
                bool foundHost = true;
                // Hosts are grouped by exact string equality of the IP column. All rows with an
                // empty IP collapse into one host with an empty IP, and two spellings of the same
                // address become two hosts.
                Host host = hostList.FirstOrDefault(x => x.Host_ip == host_ip);
                if (host == null)
                {
                    host = createHost();
                    foundHost = false;
                }
                // Built from the current row's fields, including this row's host_name, which can
                // differ from the name stored on a host created by an earlier row.
                Vulnerability vuln = createVulnerability();
                host.AddVulnerability(vuln);
                if (!foundHost)
                {
                    // Hosts end up in the order of their first kept row, and each IP appears once
                    // in the returned collection.
                    hostList.Add(host);
                }
            }
            return hostList;
        }

        /// <summary>
        /// Reads only the first sheet listed in the workbook and returns every cell as text, with
        /// column names taken from row 1. Any exception, whether a missing file, a file that is not
        /// a valid package, or a cell that does not fit the header layout, is logged and turns into
        /// a null result with the exception message in errorMessage. On success errorMessage is
        /// empty, and the table may have columns but no rows.
        /// </summary>
        static DataTable readAsDataTable(string fileName, out string errorMessage)
        {
            try
            {

                // Columns added by name alone are of type string, and every value stored is the
                // string from GetValue.
                DataTable dataTable = new DataTable();
                errorMessage = String.Empty;
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing. The package is opened read-only (the false argument), so
                // nothing is saved back.
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (SpreadsheetDocument doc = SpreadsheetDocument.Open(fs, false))
                {
                    Sheet s = doc.WorkbookPart.Workbook.Sheets.GetFirstChild<Sheet>();
                    WorksheetPart wsp = (WorksheetPart)doc.WorkbookPart.GetPartById(s.Id);
                    // Only rows stored in the sheet data are visited, so blank rows that the file
                    // does not store produce no DataRow.
                    IEnumerable<Row> rows = wsp.Worksheet.GetFirstChild<SheetData>().Descendants<Row>();
                    foreach (Row row in rows)
                    {
                        // Header cells are added in the order they appear, not by their
                        // references, so the placement of data cells below assumes the header row
                        // starts at column A with no skipped cells. Duplicate header text makes
                        // Columns.Add throw, and without a row 1 no columns exist and the first
                        // data cell fails; in both cases the whole read returns null.
                        if (row.RowIndex == 1)
                        {
                            foreach (Cell c in row.Descendants<Cell>())
                            {
                                dataTable.Columns.Add(GetValue(doc, c));
                            }
                        }
                        else
                        {
                            // The new row's cells start as DBNull; the loop fills only the cells
                            // present in the file, so gaps remain DBNull and later read as empty
                            // strings.
                            dataTable.Rows.Add();
                            for (int i = 0; i < row.Descendants<Cell>().Count(); i++)
                            {
                                var cell = row.Descendants<Cell>().ElementAt(i);
                                // Cells are placed by their reference, not by their position in
                                // the row, because the file omits empty cells. For a row holding
                                // only A5 and D5, "D5" gives "D", which gives 4, and the value
                                // goes to column index 3, while columns 1 and 2 stay empty.
                                var cellIndex = GetColumnIndexFromName(GetColumnName(cell.CellReference));

                                // Subtracting 1 turns the one-based column number into the
                                // DataTable's zero-based ordinal. A cell to the right of the last
                                // header column has no matching column, so the indexer throws and
                                // the catch returns null for the whole file.
                                dataTable.Rows[dataTable.Rows.Count - 1][cellIndex.Value - 1] = GetValue(doc, cell);
                            }
                        }
                    }
                }
                return dataTable;
            }
            catch (Exception ex)
            {
                // The log gets the message, the inner exception and the full text with stack
                // trace, while the caller receives only the short message.
                Log.log.Error(ex.Message);
                Log.log.Error(ex.InnerException);
                Log.log.Error(ex.ToString());
                errorMessage = ex.Message;
                return null;
            }
        }

        private static int CellReferenceToIndex(Cell cell)
        {
            int index = 0;
            string reference = cell.CellReference.ToString().ToUpper();
            for (int i = 0; i < reference.Length; i++)
            {
                if (Char.IsLetter(reference[i]))
                {
                    int value = reference[i] - 'A';
                    index = (index == 0) ? value : ((index + 1) * 26) + value;
                }
                else
                    return index;
            }
            return index;
        }

        // Given a cell name, parses the specified cell to get the column name.
        static string GetColumnName(string cellReference)
        {
            // Create a regular expression to match the column name portion of the cell name.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[A-Za-z]+");
            // Takes the first run of letters, so "AB12" gives "AB"; a reference with no letters
            // gives an empty string, which GetColumnIndexFromName turns into 0.
            System.Text.RegularExpressions.Match match = regex.Match(cellReference);

            return match.Value;
        }

        // Given just the column name (no row index),
        // it will return the one based column index.
        static int? GetColumnIndexFromName(string columnNameOrCellReference)
        {
            // Reads the letters right to left as base-26 digits with A=1 through Z=26, multiplying
            // the factor by 26 for each letter. For "AB", B adds 2×1 and A adds 1×26, giving 28.
            // Non-letters are skipped, so "AB12" also gives 28. Only uppercase A to Z map this
            // way, since each letter is offset from 'A', and an empty string gives 0.
            int columnIndex = 0;
            int factor = 1;
            for (int pos = columnNameOrCellReference.Length - 1; pos >= 0; pos--) // R to L
            {
                if (Char.IsLetter(columnNameOrCellReference[pos])) // for letters
                {
                    columnIndex += factor * ((columnNameOrCellReference[pos] - 'A') + 1);
                    factor *= 26;
                }
            }

            return columnIndex;
        }

        // Given a document name and a cell, gets the cell value from the SpreadsheetDocument.
        static string GetValue(SpreadsheetDocument doc, Cell cell)
        {
            // A cell without a CellValue falls back to its InnerText, which covers text stored
            // directly inside the cell.
            CellValue cellValue = cell.CellValue;
            string text = (cellValue == null) ? cell.InnerText : cellValue.Text;
            // For shared strings, the stored value is a zero-based index into the workbook's
            // shared string table, so "3" selects the fourth item. InnerText joins any separately
            // formatted runs of that item into one string. Other cell types return their raw
            // stored text with no number format applied, so a date cell comes back as its numeric
            // serial value.
            if (cell.DataType != null && cell.DataType == CellValues.SharedString)
            {
                text = doc.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(Convert.ToInt32(cell.CellValue.Text)).InnerText;
            }

            // A null text becomes "", and trimming applies to header cells too, so the column
            // names that ImportFile matches carry no surrounding spaces.
            return (text ?? string.Empty).Trim();
        }

        static DocumentFormat.OpenXml.Spreadsheet.SharedStringTable sst = new DocumentFormat.OpenXml.Spreadsheet.SharedStringTable();

        /// <summary>
        /// Takes a snapshot of the host fields at call time. Strings are immutable, so later rows
        /// overwriting the fields do not change a host already built.
        /// </summary>
        Host createHost()
        {
            Host host = new Host()
            {
                Host_ip = this.host_ip,
                Host_name = this.host_name,
                System_type = this.system_type,
                Mac_address = this.mac_address,
                Fqdn = this.fqdn,
                Netbios = this.netbios,
                Operating_system = this.operating_system,
                Host_scan_started = this.host_scan_started,
                Host_scan_started_iso = this.host_scan_started_iso,
                Host_scan_ended = this.host_scan_ended,
                Host_scan_ended_iso = this.host_scan_ended_iso
            };
            return host;
        }

        /// <summary>
        /// Copies every vulnerability field plus the current row's host_name. The IP is not copied;
        /// the link to a host is made only by AddVulnerability in ImportFile.
        /// </summary>
        Vulnerability createVulnerability()
        {
            Vulnerability vulnerability = new Vulnerability()
            {
                ReportName = this.reportName,
                Host_name = this.host_name,
                Severity = this.vSeverity,
                Severity_number = this.vSeverity_number,
                Port = this.vPort,
                Protocol = this.vProtocol,
                Service_name = this.vService_name,
                Synopsis = this.vSynopsis,
                Description = this.vDescription,
                Solution = this.vSolution,
                Cve_numbers = this.vCve_numbers,
                Bid_numbers = this.vBid_numbers,
                Osvdb_numbers = this.vOsvdb_numbers,
                Risk_factor = this.vRisk_factor,
                Stig_severity = this.vStig_severity,
                Cvss_vector = this.vCvss_vector,
                Cvss_base_score = this.vCvss_base_score,
                Cvss_temporal_score = this.vCvss_temporal_score,
                Cvss_temporal_vector = this.vCvss_temporal_vector,
                Cvss3_vector = this.vCvss3_vector,
                Cvss3_base_score = this.vCvss3_base_score,
                Cvss3_temporal_score = this.vCvss3_temporal_score,
                Cvss3_temporal_vector = this.vCvss3_temporal_vector,
                Vulnerability_publication_date = this.vVulnerability_publication_date,
                Patch_publication_date = this.vPatch_publication_date,
                Location = this.vLocation,
                Path = this.vPath,
                Response = this.vResponse,
                Request = this.vRequest,
                IssueBackground = this.vIssueBackground,
                IssueDetail = this.vIssueDetail,
                RemediationBackground = this.vRemediationBackground,
                RemediationDetail = this.vRemediationDetail,
                Confidence = this.vConfidence,
                SerialNumber = this.vSerialNumber,
                Type = this.vType,
                Name = this.vName,
                VulnerabilityClassifications = this.vVulnerabilityClassifications,
                See_also = this.vSee_also,
                Plugin_output = this.vPlugin_output,
                Plugin_id = this.vPlugin_id,
                Plugin_name = this.vPlugin_name,
                Plugin_family = this.vPlugin_family,
                Plugin_type = this.vPlugin_type,
                Plugin_version = this.vPlugin_version,
                Plugin_publication_date = this.vPlugin_publication_date,
                Plugin_modification_date = this.vPlugin_modification_date,
                Compliance_info = this.vCompliance_info,
                Compliance_result = this.vCompliance_result,
                Compliance_actual_value = this.vCompliance_actual_value,
                Compliance_check_name = this.vCompliance_check_name,
                Compliance_check_id = this.vCompliance_check_id,
                Compliance_audit_file = this.vCompliance_audit_file,
                Compliance_policy_value = this.vCompliance_policy_value,
                Exploit_available = this.vExploit_available,
                Exploitability_ease = this.vExploitability_ease,
                Exploit_framework_metasploit = this.vExploit_framework_metasploit,
                Metasploit_name = this.vMetasploit_name,
                Exploit_framework_canvas = this.vExploit_framework_canvas,
                Canvas_package = this.vCanvas_package,
                Vulnerability_fixed = this.vVulnerability_fixed,
                Vulnerability_fixed_date = this.vVulnerability_fixed_date,
                In_the_news = this.vInTheNews,
                Cpe = this.vCpe,
                Merge_history = this.vMergeHistory,
                Source_tool = this.vSource_tool
            };
            return vulnerability;
        }
    }
}
