using DrateZa.Helpers;
using DrateZa.Output;
using DrateZa.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace DrateZa.Cons
{
    /// <summary>
    /// Collects hosts from scan files once, then serves all console exports from the same filtered
    /// list.
    /// </summary>
    public class ConsoleHandler
    {
        // Contains all identified hosts (parsed and filtered, see performIpFilter method)
        ObservableCollection<Host> _hosts = new ObservableCollection<Host>();

        // License object contains information about license
        License _license = new License();

        /*
         * Checks the license file.
         * Args:
         *      statusMessage (out string): Message returned to user about license status.
         *      
         * Excepts: No exceptions are expected to be thrown.
         * 
         * Returns:
         *  (bool): TRUE if valid license and FALSE if invalid license.
         *      
         */
        public bool ConsoleCheckLicense(out string statusMessage)
        {
            // Attempt to read license.
            // License file should be located in the data folder of the application's local appdata folder.
            string appDataFolder = Path.Combine(
                                        Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "MeldeVex"),
                                    "JalvaTor");
            try
            {
                // The license object is replaced through the out parameter, so after this call
                // _license holds what was read.
                if (!_license.ReadLicenseFile(appDataFolder + "\\data\\license.nlic", out _license, true))
                {
                    statusMessage = "No valid license found. Running in demo mode which is limited to handle a maximum of 5 hosts.";
                    return false;
                }
                else
                {
                    statusMessage = "Valid license identified, running in full mode without limitations. ";
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                // Read errors count as no license, so the caller drops to demo limits.
                statusMessage = ex.Message;
                return false;
            }
            
            
        }


        /*
         * Reads files containing scan results (e.g. Nessus) and parses the results.
         * Args:
         *      filesToRead (List<Tuple<string, Tools>>): List of tuples with following two items
         *                  1. string: File path
         *                  2. Tool: Tool used to write results
         *      validLicense (bool): TRUE if license is valid and FALSE if demo license
         *      
         * Exceptions: No exceptions are expected to be thrown.
         */
        public void ConsoleReadReport(List<Tuple<string, Tools>> filesToRead, bool validLicense, string ipFilter = "")
        {

            List<Host> unFilteredHosts = new List<Host>();
            string errors = string.Empty;
            foreach (Tuple<string, Tools> fileAndTool in filesToRead)
            {
                string file = fileAndTool.Item1;
                Tools tool = fileAndTool.Item2;
                // Starts empty so an unsupported tool adds no hosts.
                ObservableCollection<Host> hostsInFile = new ObservableCollection<Host>();

                // Switch statement to identify parser to use based on the ToolType identified while reading files as
                // command line arguments.
                switch (tool)
                {
                    case Tools.Nessus:
                        var nessusParser = new Parsers.NessusParser();
                        hostsInFile = nessusParser.ImportFile(file, out errors, true, true, true, true, true, true);
                        break;
                    case Tools.Nmap:
                        var nmapParser = new Parsers.NmapParser();
                        hostsInFile = nmapParser.ImportFile(file, out errors);
                        break;
                    case Tools.Burp:
                        var burpParser = new Parsers.BurpParser();
                        hostsInFile = burpParser.ImportFile(file, out errors, true, true, true, true, true);
                        break;
                    case Tools.OpenVAS:
                        var openVasParser = new Parsers.OpenVasParser();
                        hostsInFile = openVasParser.ImportFile(file, out errors, true, true, true, true, true);
                        break;
                    default:
                        errors = "Unsupported tool: " + tool.ToString();
                        break;

                }
                // A parser that could not read the file returns null; its message is printed below.
                hostsInFile = hostsInFile ?? new ObservableCollection<Host>();
                // errors is reassigned for each file by the parser out parameter or the default
                // case, so it only reflects the current file.
                if (errors == string.Empty)
                {
                    Console.WriteLine("File: " + file + " read. Identified " + hostsInFile.Count().ToString() + " hosts.");
                } else
                {
                    Console.WriteLine(errors); 
                }
                // Hosts are added even when errors were reported, so a partly read file still
                // contributes.
                unFilteredHosts.AddRange(hostsInFile);
            }
            // The cap is taken before the IP filter, so in demo mode only the first five hosts
            // across all files are filtered; e.g. seven hosts with the wanted IP at position six
            // yields none.
            if (!validLicense) // If license is not verified as valid apply demo limitations
            {
                List<Host> tooMany = new List<Host>();
                int currentNoOfHosts = unFilteredHosts.Count();
                Console.WriteLine("Total number of identified hosts " + currentNoOfHosts.ToString());
                if (currentNoOfHosts > 5)
                {
                    currentNoOfHosts = 5;
                    Console.WriteLine("Running in demo mode which is limited to 5 hosts. ");
                }
                for (int i = 0; i < currentNoOfHosts; i++)
                {
                    tooMany.Add(unFilteredHosts[i]);
                }
                unFilteredHosts = tooMany;
            }
            // An empty filter keeps every host.
            if (ipFilter != "")
            {
                unFilteredHosts = performIpFilter(unFilteredHosts, ipFilter);
            }
            foreach (Host host in unFilteredHosts)
            {
                // Appends rather than replaces, so calling this twice accumulates hosts from both
                // calls.
                _hosts.Add(host);
            }
        }

        /*
         * Exports all identified hosts to MeldeVexSQLite3 and saves it to the filepath specified in the first argument.
         * Args:
         *      targetFile (string): The file to write the results to.
         *      
         * Exceptions:
         *      No exeptions are expected to be thrown.
         * 
         * The resulting message is written to the console.
         */
        public void ConsoleExportToSqlite(string targetFile)
        {
            // Hosts without vulnerabilities produce no items and do not appear in the export.
            List<HostVulnerabilityItem> hostsAndVulnerabilities = convertHostsToHostVulnerabilityItems(_hosts);
            var exportToSqlite = new ExportToSqliteCreator();
            Console.WriteLine(exportToSqlite.Export(targetFile, hostsAndVulnerabilities));
        }

        /*
         * Exports all identified hosts to an Excel document and saves it to the filepath specified in the first argument.
         * Args:
         *      targetFile (string): The file to write the results to.
         *      
         * Exceptions:
         *      No exeptions are expected to be thrown.
         * 
         * The resulting message is written to the console.
         */
        public void ConsoleExportToExcel(string targetFile)
        {
            List<HostVulnerabilityItem> hostsAndVulnerabilities = convertHostsToHostVulnerabilityItems(_hosts);
            var excelCreator = new ExcelDocumentCreator();
            Console.WriteLine(excelCreator.CreateExcelDocument<string>(hostsAndVulnerabilities, targetFile));
        }

        /*
        * Creates a Word report based on a Word template document containing mustache template code identified by 
        * the first argument (templateFile). Saves it to the filepath specified in the second argument (targetFile).
        * Args:
        *      templateFile (string): File path to the Word template document.
        *      targetFile (string): File to write the results to.
        *      
        * Exceptions:
        *      No exeptions are expected to be thrown.
        *      
        */
        public void ConsoleCreateWordReport(string templateFile, string targetFile)
        {
            // Create a new report page view model to pass identified hosts and selected template file to the 
            // ReportWordPage.CreateReportFromSqlTemplate Method used to create Word document code.
            // Method is originally used through a Binding of Commands and Control Actions and was never planned
            // to be used outside that context.
            ReportWordPageViewModel rwpvm = new ReportWordPageViewModel()
            {
                Hosts = _hosts
            };
            // Only FilePath is set; the view model is used outside its usual command binding, so
            // it gets only what report creation needs here.
            rwpvm.SelectedTemplate = new TemplateFile()
            {
                FilePath = templateFile
            };
            // Define target file from argument input
            rwpvm.TargetFilePath = targetFile;

            // Create the Word document and shave it to the filepath specified in the second argument (targetFile).
            Console.WriteLine("Please wait for the program to finish (this window will freeze while report is being generated.)");
            Console.WriteLine("Note that this can be a lengthy process depending on your Nessus results and the template file.");
            // The target path is passed both here and through TargetFilePath.
            if (rwpvm.CreateReportFromSqlTemplate(targetFile))
            {
                Console.WriteLine("Word document created successfully.");
            } else
            {
                Console.WriteLine("Creation of Word document failed.");
            }
        }

        private List<Host> performIpFilter(List<Host> tempHosts, string ipFilter)
        {
            List<Host> hosts = new List<Host>();
            List<string> allIpsInFilter = new List<string>();
            // A comma wins over a colon, so "a,b:c" is treated as a list and "b:c" is compared as
            // plain text.
            if (ipFilter.Contains(","))
            {
                // Multiple IPs should be separated using ","
                allIpsInFilter = new List<string>(ipFilter.Split(','));
            } else if (ipFilter.Contains(":"))
            {
                // A range is start:end inclusive; only the first two parts are used, and a missing
                // end throws.
                string[] startEndIp = ipFilter.Split(':');
                string startIp = startEndIp[0];
                string endIp = startEndIp[1];
                long startIpAsInt = IpAddressHelper.StringToInteger(startIp);
                long endIpAsInt = IpAddressHelper.StringToInteger(endIp);
                for (long i = startIpAsInt; i <= endIpAsInt; i++)
                {
                    allIpsInFilter.Add(IpAddressHelper.IntegerToString(i));
                }
            } else 
            {
                allIpsInFilter.Add(ipFilter);
            }
            foreach (Host host in tempHosts)
            {
                // Exact string match only, so list entries with spaces around commas never match.
                if (allIpsInFilter.Contains(host.Host_ip))
                {
                    hosts.Add(host);
                }
            }
            return hosts;
        }

        /*
         * Method used to convert list of Hosts including Vulnerabilities to a list of HostVulnerabilityItem,
         * which is easier to iterate through when using a Word template document containing mustache template code.
         */
        private List<HostVulnerabilityItem> convertHostsToHostVulnerabilityItems(ObservableCollection<Host> hosts)
        {
            List<HostVulnerabilityItem> hostVulnerabilitesList = new List<HostVulnerabilityItem>();
            foreach (Host host in hosts)
            {
                foreach(Vulnerability vulnerability in host.Vulnerabilities)
                {
                    // One item per host and vulnerability pair, so a host with three
                    // vulnerabilities gives three rows.
                    hostVulnerabilitesList.Add(new HostVulnerabilityItem(host, vulnerability));
                }
            }
            return hostVulnerabilitesList;
        }
    }
}
