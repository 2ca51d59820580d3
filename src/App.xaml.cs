/*
 * Chooses between a console batch run and the WPF window at startup. With any command-line
 * argument it parses the options into the fields below, then drives one ConsoleHandler: license
 * check, reading every listed input, then the chosen exports. With no arguments it hides the
 * process window, shows MainWindow modally and shuts down once it closes. A dispatcher exception
 * handler logs errors and shows them in a message box or on the console. Win32 wraps the user32
 * ShowWindow call that does the hiding.
 */
using DrateZa.Cons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Windows.Threading;
using System.IO;
using DocumentFormat.OpenXml.VariantTypes;
using System.CodeDom;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DrateZa
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Output switches and their target paths are set only by consoleParseArguments; each true
        /// flag enables one export step in OnStartup.
        /// </summary>
        private bool outputSqlite = false;
        private bool outputExcel = false;
        private bool outputWord = false;
        private string targetSqlite = string.Empty;
        private string targetExcel = string.Empty;
        private string targetWord = string.Empty;
        /// <summary>
        /// Word template path, taken from the text after the first '#' in the /OW: argument.
        /// </summary>
        private string templateWord = string.Empty;
        /// <summary>
        /// Passed unchanged to ConsoleReadReport; it stays empty when no /IP: argument is given.
        /// </summary>
        private string ipFilter = string.Empty;
        private bool noWait = false;
        /// <summary>
        /// Result of the console license check, handed on to ConsoleReadReport.
        /// </summary>
        private bool validLicense = false;

        /// <summary>
        /// Input paths paired with the tool whose format they hold, in argument order; repeated
        /// paths are kept twice.
        /// </summary>
        private List<Tuple<string, Tools>> filesToRead = new List<Tuple<string, Tools>>();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Any argument at all, even an unknown one, selects console mode; parsing then fails
            // unless at least one input and one output were given.
            if (e.Args.Count() >= 1)
            {
                // Reading and every export run on this one instance, and the export calls receive
                // only target paths, so reading must come first.
                ConsoleHandler myConsoleHandler = new ConsoleHandler();
                consolePrintStartupInfo();

                // Array Contains compares whole arguments, so "/?" or "--help" must stand alone;
                // help then replaces the run and skips the final wait.
                if (e.Args.Contains("/?") || e.Args.Contains("--help"))
                {
                    consolePrintHelpMenu();
                }
                else
                {
                    string errorMessage = string.Empty;

                    // On failure nothing is read or written, although filesToRead may already hold
                    // entries from valid arguments.
                    if (!consoleParseArguments(e, out errorMessage))
                    {
                        Console.WriteLine("ERROR, " + errorMessage);
                        consolePrintHelpMenu();
                    }
                    else
                    {
                          string licenseInfoMessage = string.Empty;
                          // The license is checked before reading because its result is an input
                          // to ConsoleReadReport.
                          validLicense = myConsoleHandler.ConsoleCheckLicense(out licenseInfoMessage);
                          Console.WriteLine(licenseInfoMessage);
                          myConsoleHandler.ConsoleReadReport(filesToRead, validLicense, ipFilter);

                        // Exports run in the fixed order SQLite, Excel, Word, and any combination
                        // of them can be enabled.
                        if (this.outputSqlite)
                        {
                            myConsoleHandler.ConsoleExportToSqlite(this.targetSqlite);
                        }

                        if (this.outputExcel)
                        {
                            myConsoleHandler.ConsoleExportToExcel(this.targetExcel);
                        }

                        if (this.outputWord)
                        {
                            myConsoleHandler.ConsoleCreateWordReport(templateWord, targetWord);
                        }
                    }

                    // Reached after a parse error as well as after a finished run; /NW skips the
                    // keypress so scripts are not blocked.
                    if (!noWait)
                    {
                        Console.WriteLine("Program finished. Press any key to exit.");
                        Console.ReadKey();
                    }

                }
            }
            else
            {
                Win32.HideConsoleWindow();

                MainWindow mw = new MainWindow();
                // ShowDialog blocks until the window closes, so Shutdown below runs only after the
                // user quits.
                mw.ShowDialog();
            }

            // Console mode opens no window, so without this explicit call the application would
            // not exit.
            this.Shutdown();
        }

        /// <summary>
        /// Every argument is tested against every prefix with Contains, so a prefix may sit
        /// anywhere inside the argument, and Replace removes all its occurrences. Quotes are
        /// trimmed only from the four single-file inputs; for example /I:"C:\a.nessus" yields
        /// C:\a.nessus. Returns true only when at least one input and one output were found;
        /// otherwise errorMessage describes what is missing.
        /// </summary>
        private bool consoleParseArguments(StartupEventArgs e, out string errorMessage)
        {
            errorMessage = string.Empty;
            bool hasOutputFile = false;
            bool hasInputFile = false;

            foreach (string arg in e.Args)
            {
                if (arg.Contains("/I:"))
                {
                    string value = arg.Replace("/I:", "").Trim().Trim('"');
                    this.filesToRead.Add(new Tuple<string, Tools>(value, Tools.Nessus));
                    hasInputFile = true;
                }

                if (arg.Contains("/IN:"))
                {
                    string value = arg.Replace("/IN:", "").Trim().Trim('"');
                    this.filesToRead.Add(new Tuple<string, Tools>(value, Tools.Nmap));
                    hasInputFile = true;
                }

                if (arg.Contains("/IB:"))
                {
                    string value = arg.Replace("/IB:", "").Trim().Trim('"');
                    this.filesToRead.Add(new Tuple<string, Tools>(value, Tools.Burp));
                    hasInputFile = true;
                }

                if (arg.Contains("/IO:"))
                {
                    string value = arg.Replace("/IO:", "").Trim().Trim('"');
                    this.filesToRead.Add(new Tuple<string, Tools>(value, Tools.OpenVAS));
                    hasInputFile = true;
                }

                // Kept verbatim: a single IP, a comma list or start:end, as the help text shows;
                // ConsoleReadReport interprets it.
                if (arg.Contains("/IP:"))
                {
                    this.ipFilter = arg.Replace("/IP:", "");
                }

                // The list file is read at once, and each of its lines becomes a Nessus input,
                // blank lines included.
                if (arg.Contains("/IL:"))
                {
                    string value = arg.Replace("/IL:", "");
                    List<string> filesToRead = parseTextFileWithNessusFilesToRead(value);
                    foreach(string file in filesToRead)
                    {
                        this.filesToRead.Add(new Tuple<string, Tools>(file, Tools.Nessus));
                    }
                    hasInputFile = true;
                }

                // The value is split at the first '#': C:\myDir#nessus201511* gives the directory
                // C:\myDir and the pattern nessus201511*. A value without '#' makes IndexOf return
                // -1, and Substring then throws.
                if (arg.Contains("/ID:"))
                {
                    string value = arg.Replace("/ID:", "");
                    string directoryPath = value.Substring(0, value.IndexOf('#'));
                    string filter = value.Substring(value.IndexOf('#') + 1);

                    // EnumerateFiles with a pattern searches only the top level of the directory,
                    // not its subdirectories.
                    var filesToReadFromDirectoryFilter = Directory.EnumerateFiles(directoryPath, filter).ToList();
                    foreach (string file in filesToReadFromDirectoryFilter)
                    {
                        this.filesToRead.Add(new Tuple<string, Tools>(file, Tools.Nessus));
                    }

                    hasInputFile = true;
                }

                // A repeated /OS: overwrites the earlier target, so the last one wins; /OE: and
                // /OW: behave the same way.
                if (arg.Contains("/OS:"))
                {
                    this.outputSqlite = true;
                    hasOutputFile = true;
                    this.targetSqlite = arg.Replace("/OS:", "");
                }

                if (arg.Contains("/OE:"))
                {
                    this.outputExcel = true;
                    hasOutputFile = true;
                    this.targetExcel = arg.Replace("/OE:", "");
                }

                if (arg.Contains("/OW:"))
                {
                    this.outputWord = true;
                    hasOutputFile = true;

                    // Split at the first '#' into the target document and then the template,
                    // following the same rule as /ID:.
                    string value = arg.Replace("/OW:", "");
                    this.targetWord = value.Substring(0, value.IndexOf('#'));
                    this.templateWord = value.Substring(value.IndexOf('#') + 1);
                }

                // Only the argument "/NW" turns on no-wait.
                if (arg.Trim() == "/NW")
                {
                    noWait = true;
                }
            }

            // Success needs both an input and an output; any other case falls through to build the
            // error text.
            if (hasOutputFile)
            {
                if (hasInputFile)
                {
                    return true;
                }
            }

            if (!hasInputFile)
            {
                errorMessage += "No input file specified.";
            }

            // When both are missing, the two messages are joined with no separator between them.
            if (!hasOutputFile)
            {
                errorMessage += "No output file specified. Use /OS:[file_name], /OE:[file_name] or /OW:[file_name]#[template] to specify a output file.";
            }

            return false;
        }

        /// <summary>
        /// The option names listed here must match the prefixes tested in consoleParseArguments.
        /// </summary>
        private void consolePrintHelpMenu()
        {
            Console.WriteLine("Available options");

            Console.WriteLine("  /I:(file_name)\t\tNessus file (v2) to read.");
            Console.WriteLine("  /IB:(file_name)\t\tBurp file (xml) to read.");
            Console.WriteLine("  /IN:(file_name)\t\tNmap file (xml) to read.");
            Console.WriteLine("  /IO:(file_name)\t\tOpenVAS file (xml) to read."); ;
            Console.WriteLine("  /IL:(file_name)\t\tText file with Nessus files (v2) to read specified on seperated rows.");
            Console.WriteLine("  /ID:(directory_path)#(filefilter)\t\tRead Nessus files (v2) from directory with filter.");
            Console.WriteLine("  /OS:(output_file)\tOutput in a SQLite database with the given name.");
            Console.WriteLine("  /OE:(output_file)\tOutput in an Excel spreadsheet with the given name.");
            Console.WriteLine("  /OW:(output_file)#(template)\tOutput in a Word document with the given name by using the given template.");
            Console.WriteLine("  /IP:(ip OR ip1,ip2,ip3 OR ipStart:ipEnd\t Filter hosts on IP numbers. Filer on specific host ip(s) or an IP range.");
            Console.WriteLine("  /NW\t(No wait) MeldeVex will not wait for user interaction before closing this console window.");

            Console.WriteLine("Examples of usage.");
            Console.WriteLine("  JalvaTor.exe /I:\"C:\\scanres.nessus\" /OE:myExcel.xlsx");
            Console.WriteLine("  JalvaTor.exe /I:\"C:\\scanres.nessus\" /OS:mySqlDump.sqlite");
            Console.WriteLine("  JalvaTor.exe /I:\"C:\\scanres.nessus\" /IN:\"C:\\myNmapResults.xml\" /OS:mySqlDump.sqlite");
            Console.WriteLine("  JalvaTor.exe /I:\"C:\\scanres.nessus\" /OE:myExcel.xlsx /OS:mySqlDump.sqlite");
            Console.WriteLine("  JalvaTor.exe /I:\"C:\\scanres.nessus\" /OW:\"C:\\myTargetDocument.docx\"#\"C:\\TemplateSqlReportExample.docx\"");
            Console.WriteLine("  JalvaTor.exe /I:\"C:\\scanres.nessus\" /OW:\"C:\\myTargetDocument.docx\"#\"C:\\TemplateSqlReportExample.docx\" /IP:192.168.0.1,192.168.012");
            Console.WriteLine("  JalvaTor.exe /IL:\"C:\\nessusFilesToread.txt\" /OE:myExcel.xlsx");
            Console.WriteLine("  JalvaTor.exe /ID:\"C:\\myDir\"#nessus201511* /OW:\"C:\\myTargetDocument.docx\"#\"C:\\TemplateSqlReportExample.docx\"");
            Console.WriteLine("Please note that you can use multiple files as import. The files can be a mix of any of the supported input options.");
        }

        /// <summary>
        /// Printed on every console start, before help or argument parsing.
        /// </summary>
        private void consolePrintStartupInfo()
        {
            Console.WriteLine("Running MeldeVex Scan Report Assistant, console mode.");
            Console.WriteLine("Support for reading Nessus, Nmap, Burp, OpenVAS files and output the result to SQLite, Excel and Word.");
            Console.WriteLine("Tip. Remember that you have to have permission to create files in the target directory.\n");
        }

        /// <summary>
        /// Every line of the file is returned as a path; File.ReadAllLines throws if the file
        /// cannot be read.
        /// </summary>
        private List<string> parseTextFileWithNessusFilesToRead(string textFile)
        {
            return File.ReadAllLines(textFile).ToList();
        }

        /// <summary>
        /// Logs the message and then the full exception text through Log.log. It tells the user in
        /// a message box when the session is interactive, otherwise on the console. Setting Handled
        /// keeps the dispatcher running instead of letting the exception end the application.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.log.Error("Global exception: " + e.Exception.Message);
            Log.log.Error(e.Exception.ToString());

            if (Environment.UserInteractive) 
            {
                MessageBox.Show("An error just occurred " + e.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                Console.WriteLine("An error just occurred " + e.Exception.Message);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Thin wrapper over the user32 ShowWindow function.
    /// </summary>
    internal sealed class Win32
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void HideConsoleWindow()
        {
            // MainWindowHandle is zero when the process has no main window; nothing is hidden
            // then.
            IntPtr hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (hWnd != IntPtr.Zero)
                ShowWindow(hWnd, 0); // 0 = SW_HIDE
        }
    }
}
