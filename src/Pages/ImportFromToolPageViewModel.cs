/*
 * Runs imports of scanner and tool result files in the background and gathers the hosts they
 * produce into one collection bound to the UI. The import command picks a parser from the selected
 * tool name and starts one task per file, adding a status row keyed by that task's Id. A
 * one-second dispatcher timer then polls the tasks on the UI thread. It copies finished results
 * into Hosts, turns faults into status text and stops both timers when no task is left. A second
 * one-second timer counts elapsed seconds, and each poll copies that count into every row still
 * running.
 */
using DrateZa.Helpers;
using DrateZa.Parsers;
using DrateZa.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DrateZa.Pages
{
    public class ImportFromToolPageViewModel : ObservableObject
    {
        #region Private fields
        /// <summary>
        /// Incremented once per task seen completed by the poll tick; the import command does not
        /// reset it, so it keeps counting across imports.
        /// </summary>
        private int _numberOfFilesRead;
        /// <summary>
        /// Whole seconds since the import started, advanced by timer_Tick and reset to 0 in
        /// startTimer.
        /// </summary>
        private double _elapsedTimeToImport;
        private bool _isRunningImport;
        private bool _showOtherImportSettings;
        /// <summary>
        /// Elapsed-seconds timer; startTimer replaces it on each import and stopTimer stops the
        /// current one.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Poll timer created anew by each import run; checkOnThreadTimer_Tick stops it once every
        /// task has left the running list.
        /// </summary>
        private DispatcherTimer _checkOnThreadTimer;
        /// <summary>
        /// Starts from the saved setting; the import command compares it lower-cased, so "Nessus"
        /// and "nessus" pick the same parser.
        /// </summary>
        private string _importTool = Settings.Default.SelectedInputTool;
        private string _demoFilePath = string.Empty;

        // import filter info
        private bool _includeFilterInformational = true;
        private bool _includeFilterLow = true;
        private bool _includeFilterMedium = true;
        private bool _includeFilterHigh = true;
        private bool _includeFilterCritical = true;
        private bool _allowFilter = true;

        /// <summary>
        /// Paths read by both commands; the import command is enabled only while this holds at
        /// least one entry.
        /// </summary>
        private List<string> _filesToImport = new List<string>();
        /// <summary>
        /// Hosts are only appended to, one task's results at a time from the poll tick, so a second
        /// import adds to hosts already present.
        /// </summary>
        private ObservableCollection<Host> _hosts = new ObservableCollection<Host>();
        private string _status = string.Empty;

        // Nessus specific
        private bool _nessusSetSeverityBasedOnCvssV3BaseScore = Settings.Default.SetSeverityBasedOnCvssV3BaseScore;

        /// <summary>
        /// Holds only tasks not yet seen completed, faulted or cancelled; the poll timer replaces
        /// this list each tick.
        /// </summary>
        private List<Task<ObservableCollection<Host>>> _runningTasks = new List<Task<ObservableCollection<Host>>>();
        /// <summary>
        /// One row per file; the import command replaces the whole collection, and the poll tick
        /// finds rows by task Id with Single, so each Id must appear exactly once.
        /// </summary>
        private ObservableCollection<ImportToolTaskStatus> _importToolTaskStatus = new ObservableCollection<ImportToolTaskStatus>();
        #endregion

        #region Constructor
        public ImportFromToolPageViewModel()
        {
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Plain property with no change notification, so bindings do not see later writes to it.
        /// </summary>
        public string DemoFilePath { get => _demoFilePath; set => _demoFilePath = value; }
        /// <summary>
        /// Setting a new collection raises a change for the whole list; rows added to it are
        /// reported by the collection itself.
        /// </summary>
        public ObservableCollection<ImportToolTaskStatus> ImportToolTaskStatus
        {
            get => _importToolTaskStatus;
            set
            {
                // Equals here compares references, so only a different collection instance counts
                // as a change.
                if (Equals(value, _importToolTaskStatus)) return;
                _importToolTaskStatus = value;
                RaisePropertyChanged("ImportToolTaskStatus");
            }
        }
        public string Status
        {
            get => _status;
            set
            {
                if (value == _status) return;
                _status = value;
                RaisePropertyChanged("Status");
            }
        }
        public bool IsRunningImport
        {
            get => _isRunningImport;
            set
            {
                if (value == _isRunningImport) return;
                _isRunningImport = value;
                RaisePropertyChanged("IsRunningImport");
            }
        }
        /// <summary>
        /// The poll tick adds to this collection on the dispatcher thread, which is why results are
        /// not added from inside the worker tasks.
        /// </summary>
        public ObservableCollection<Host> Hosts
        {
            get => _hosts;
            set
            {
                if (Equals(value, _hosts)) return;
                _hosts = value;
                RaisePropertyChanged("Hosts");
            }
        }
        /// <summary>
        /// Only replacing the list raises a change; adding paths to the existing list does not.
        /// </summary>
        public List<string> FilesToImport
        {
            get => _filesToImport;
            set
            {
                if (Equals(value, _filesToImport)) return;
                _filesToImport = value;
                RaisePropertyChanged("FilesToImport");
            }
        }
        public bool AllowFilter
        {
            get => _allowFilter;
            set
            {
                if (value == _allowFilter) return;
                _allowFilter = value;
                RaisePropertyChanged("AllowFilter");
            }
        }
        /// <summary>
        /// Raises a change on every set, even when the value is unchanged.
        /// </summary>
        public bool ShowOtherImportSettings
        {
            get => _showOtherImportSettings;
            set
            {
                _showOtherImportSettings = value;
                RaisePropertyChanged("ShowOtherImportSettings");
            }
        }
        /// <summary>
        /// Lower-cased at import time and matched against fixed names; a name that matches none
        /// starts no tasks.
        /// </summary>
        public string ImportTool
        {
            get => _importTool;
            set
            {
                if (value == _importTool) return;
                _importTool = value;
                RaisePropertyChanged("ImportTool");
            }
        }
        /// <summary>
        /// Setting the same count again raises nothing.
        /// </summary>
        public int NumberOfFilesRead
        {
            get => _numberOfFilesRead;
            set
            {
                if (value == _numberOfFilesRead) return;
                _numberOfFilesRead = value;
                RaisePropertyChanged("NumberOfFilesRead");
            }
        }
        /// <summary>
        /// The severity filter properties are read inside the task lambdas, so each task sees their
        /// values when it runs, not when the command was clicked.
        /// </summary>
        public bool IncludeFilterInformational
        {
            get => _includeFilterInformational;
            set
            {
                if (value == _includeFilterInformational) return;
                _includeFilterInformational = value;
                RaisePropertyChanged("IncludeFilterInformational");
            }
        }
        public bool IncludeFilterLow
        {
            get => _includeFilterLow;
            set
            {
                if (value == _includeFilterLow) return;
                _includeFilterLow = value;
                RaisePropertyChanged("IncludeFilterLow");
            }
        }
        public bool IncludeFilterMedium
        {
            get => _includeFilterMedium;
            set
            {
                if (value == _includeFilterMedium) return;
                _includeFilterMedium = value;
                RaisePropertyChanged("IncludeFilterMedium");
            }
        }
        public bool IncludeFilterHigh
        {
            get => _includeFilterHigh;
            set
            {
                if (value == _includeFilterHigh) return;
                _includeFilterHigh = value;
                RaisePropertyChanged("IncludeFilterHigh");
            }
        }
        public bool IncludeFilterCritical
        {
            get => _includeFilterCritical;
            set
            {
                if (value == _includeFilterCritical) return;
                _includeFilterCritical = value;
                RaisePropertyChanged("IncludeFilterCritical");
            }
        }
        /// <summary>
        /// Elapsed seconds; the poll tick converts this to int for each row still running.
        /// </summary>
        public double ElapsedTimeToImport
        {
            get => _elapsedTimeToImport;
            set
            {
                // double.Equals is an exact comparison, which is enough here because the value
                // only moves in steps of 1.
                if (value.Equals(_elapsedTimeToImport)) return;
                _elapsedTimeToImport = value;
                RaisePropertyChanged("ElapsedTimeToImport");
            }
        }
        /// <summary>
        /// Passed only to the nessus branch; the demo branch passes fixed arguments instead. The
        /// setter raises a change even when the value is unchanged.
        /// </summary>
        public bool NessusSetSeverityBasedOnCvssV3BaseScore
        {
            get => _nessusSetSeverityBasedOnCvssV3BaseScore;
            set
            {
                _nessusSetSeverityBasedOnCvssV3BaseScore = value;
                RaisePropertyChanged("NessusSetSeverityBasedOnCvssV3BaseScore");
            }
        }
        #endregion

        #region Command properties
        /// <summary>
        /// Gets the ImportFromToolCommand command.
        /// </summary>
        public ICommand ImportFromToolCommand => new RelayCommand(ImportFromToolCommandExecute, ImportFromToolCommandCanExecute);
        /// <summary>
        /// Each read of either command property builds a new RelayCommand around the same methods.
        /// </summary>
        public ICommand SetFilepathsAndFileSizesCommand => new RelayCommand(SetFilepathsAndFileSizesCommandExecute);
        #endregion

        #region Command Methods
        /// <summary>
        /// Fills the status grid with one placeholder row per chosen file before any import runs.
        /// </summary>
        private void SetFilepathsAndFileSizesCommandExecute()
        {
            // set filepath with file sizes
            foreach (var filePath in FilesToImport)
            {
                // FileInfo.Length throws when the file does not exist, unlike the import command,
                // which guards with File.Exists.
                var fileLength = new FileInfo(filePath).Length;
                // Rows get Id 0 and no task; the import command replaces the whole collection, so
                // these rows never reach the Id lookups in the poll tick.
                ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = 0, FileSize = (fileLength / 1024), Status = "Not imported", TargetFile = filePath, TimeToImport = 0, T = null });
            }
        }
        /// <summary>
        /// True only when no import is running and at least one file is chosen; with an empty list
        /// the command stays disabled.
        /// </summary>
        private bool ImportFromToolCommandCanExecute()
        {
            if (!IsRunningImport && FilesToImport.Count() >= 1) return true;
            return false;
        }
        /// <summary>
        /// Resets the per-run state, starts the seconds timer, creates and starts one task per file
        /// for the chosen tool, then starts the poll timer that collects the results.
        /// </summary>
        private void ImportFromToolCommandExecute()
        {
            Status = "Importing files, please wait...";
            // A fresh collection drops the placeholder rows, so every row in it has a real task Id
            // for the poll tick to look up.
            ImportToolTaskStatus = new ObservableCollection<ImportToolTaskStatus>();
            // Emptied so that the poll tick only sees tasks from this run.
            _runningTasks = new List<Task<ObservableCollection<Host>>>();

            // start the elapsed time timer
            startTimer();

            // With no matching branch, the poll timer still starts; its first tick finds no tasks,
            // stops both timers and reports "All files read".
            if (ImportTool.ToLower() == "demo")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    // A new parser per file, so tasks running at the same time never share one
                    // parser instance.
                    var parser = new NessusParser();
                    // Built with the constructor rather than Task.Run, so the task stays unstarted
                    // until its status row exists.
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // The demo path passes fixed true flags and ignores the filter properties
                        // and the Nessus setting.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, true, true, true, true, true, true);
                        if (tempStatus != "")
                        {
                            // Any non-empty status from the parser faults the task; the poll tick
                            // then shows this message as the row's status.
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    // Added before Start, so the poll timer sees the task however fast it
                    // finishes.
                    _runningTasks.Add(t);
                    // A missing file gets size 0 here; the parser's own status or exception then
                    // reports the problem.
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    // FileSize is whole kilobytes by integer division, so 1536 bytes shows as 1
                    // and 900 bytes as 0.
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t }); t.Start();
                }
            }

            else if (ImportTool.ToLower() == "burp")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new BurpParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // Burp, like NCATS and nessus, takes the five severity filters from the
                        // page.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, IncludeFilterInformational, IncludeFilterLow, IncludeFilterMedium, IncludeFilterHigh, IncludeFilterCritical);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t }); t.Start();
                }
            }
            else if (ImportTool.ToLower() == "excel")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new ExcelResultParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // Excel passes five fixed true flags, so the page's filters have no effect
                        // on this tool.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, true, true, true, true, true);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t }); t.Start();
                }
            }
            else if (ImportTool.ToLower() == "greenbone msp")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new GreenboneMspParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // Greenbone MSP also passes five fixed true flags in place of the page's
                        // filters.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, true, true, true, true, true);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t }); t.Start();
                }
            }

            else if (ImportTool.ToLower() == "mbsa")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new MbsaParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // MBSA, like Nexpose, Nmap and OWASP ZAP, takes only the file and the
                        // status output, so the severity filters do not apply.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t });
                    t.Start();
                }
            }

            else if (ImportTool.ToLower() == "ncats")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new NcatsParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, IncludeFilterInformational, IncludeFilterLow, IncludeFilterMedium, IncludeFilterHigh, IncludeFilterCritical);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t });
                    t.Start();
                }
            }

            else if (ImportTool.ToLower() == "nessus")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new NessusParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // Nessus is the one branch that also passes the CVSS v3 severity setting.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, IncludeFilterInformational, IncludeFilterLow, IncludeFilterMedium, IncludeFilterHigh, IncludeFilterCritical, NessusSetSeverityBasedOnCvssV3BaseScore);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t });
                    t.Start();
                }
            }

            else if (ImportTool.ToLower() == "nexpose")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new NexposeParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t });
                    t.Start();
                }
            }

            else if (ImportTool.ToLower() == "nmap")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new NmapParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t });
                    t.Start();
                }
            }

            else if (ImportTool.ToLower() == "openvas")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new OpenVasParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        // OpenVAS passes five fixed true flags in place of the page's filters.
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus, true, true, true, true, true);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t });
                    t.Start();
                }
            }

            else if (ImportTool.ToLower() == "owasp zap")
            {
                foreach (var fileToImport in FilesToImport)
                {
                    // need to capture tempStatus
                    var tempStatus = string.Empty;
                    var parser = new OwaspZapParser();
                    Task<ObservableCollection<Host>> t = new Task<ObservableCollection<Host>>(() =>
                    {
                        var importedHosts = parser.ImportFile(fileToImport, out tempStatus);
                        if (tempStatus != "")
                        {
                            throw new Exception(tempStatus);
                        }
                        return importedHosts;
                    });
                    _runningTasks.Add(t);
                    var fileLength = File.Exists(fileToImport) ? new FileInfo(fileToImport).Length : 0;
                    ImportToolTaskStatus.Add(new ImportToolTaskStatus { Id = t.Id, FileSize = (fileLength / 1024), Status = "Running", TargetFile = fileToImport, TimeToImport = 0, T = t }); t.Start();
                }
            }
            // Started only after every task is created and started; it ticks on the dispatcher, so
            // the tick can read results and update bound collections directly.
            _checkOnThreadTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            _checkOnThreadTimer.Tick += checkOnThreadTimer_Tick;
            _checkOnThreadTimer.Start();
        }
        #endregion

        #region Private Methodss
        /// <summary>
        /// Runs every second on the UI thread. It stamps elapsed time on each tracked row, settles
        /// tasks that have finished and keeps the rest. When none remain, it stops both timers.
        /// </summary>
        private void checkOnThreadTimer_Tick(object sender, EventArgs e)
        {
            var done = true;
            // Removals go to this copy because removing from _runningTasks inside its own foreach
            // would throw.
            var tempRunningTasks = new List<Task<ObservableCollection<Host>>>(_runningTasks);
            // A task that settles between two ticks is handled at the next tick, so its
            // TimeToImport can be up to one second later than its real finish.
            foreach (var t in _runningTasks)
            {
                // update elapsed time to import
                ImportToolTaskStatus.Single(x => x.Id == t.Id).TimeToImport = Convert.ToInt32(_elapsedTimeToImport);

                // Faulted must be tested before IsCompleted, because a faulted task also reports
                // IsCompleted and reading Result on it would rethrow the parser's error on the UI
                // thread. A faulted task leaves the list once its status message is written, so
                // its time to import stops at the tick it was seen faulted.
                if (t.Status == TaskStatus.Faulted)
                {
                    // task is faulted
                    if (t.Exception != null && t.Exception.InnerException != null)
                    {
                        // The parser's message arrives wrapped in an AggregateException, so the
                        // inner exception carries the text set in the task.
                        ImportToolTaskStatus.Single(x => x.Id == t.Id).Status = t.Exception.InnerException.Message;
                    }
                    else
                    {
                        ImportToolTaskStatus.Single(x => x.Id == t.Id).Status = "Error";
                    }
                    tempRunningTasks.Remove(t);
                }
                else if (t.IsCompleted)
                {
                    // one of the tasks is done
                    if (t.Result != null)
                    {
                        // Read only on this branch, after the fault check, so Result returns the
                        // hosts without throwing.
                        foreach (var host in t.Result)
                        {
                            Hosts.Add(host);
                        }
                    }
                    ImportToolTaskStatus.Single(x => x.Id == t.Id).Status = "Finished";
                    // Hosts and Vulnerabilities stay unset when the parser returned null;
                    // Vulnerabilities is then set to 0.
                    if (t.Result != null) ImportToolTaskStatus.Single(x => x.Id == t.Id).Hosts = t.Result.Count();
                    var totalVulns = 0;
                    if (t.Result != null)
                        foreach (var host in t.Result)
                        {
                            // The row's count is the sum over hosts; for example, two hosts with 3
                            // and 5 vulnerabilities give 8.
                            totalVulns += host.Vulnerabilities.Count();
                        }
                    ImportToolTaskStatus.Single(x => x.Id == t.Id).Vulnerabilities = totalVulns;
                    // remove from the list
                    tempRunningTasks.Remove(t);
                    // Counts only completed tasks; faulted ones are not included.
                    NumberOfFilesRead++;
                    // Disposed only after its results have been copied into Hosts and the row.
                    t.Dispose();
                }
                else if (t.IsCanceled)
                {
                    // tasks has been cancelled
                    ImportToolTaskStatus.Single(x => x.Id == t.Id).Status = "Cancelled";
                    tempRunningTasks.Remove(t);
                }
                else
                {
                    // At least one task is still running, so the timers keep going and the task
                    // stays in the list.
                    done = false;
                }
            }

            // copy temp running to to running
            _runningTasks = tempRunningTasks;

            // is done
            IsRunningImport = !done;

            // True once every task tracked at the start of this tick has been removed, including
            // when the list started empty.
            if (done)
            {
                // Stopping here ends polling; the next import creates a new poll timer.
                _checkOnThreadTimer.Stop();
                stopTimer();
                Status = "All files read";
            }
        }
        /// <summary>
        /// Replaces the seconds timer, zeroes the count and marks the import as running, which
        /// disables the import command.
        /// </summary>
        private void startTimer()
        {
            // handle showin timer
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            timer.Tick += timer_Tick;
            // Reset before Start, so the first tick reports 1 second.
            ElapsedTimeToImport = 0;
            timer.Start();
            IsRunningImport = true;
        }
        /// <summary>
        /// Halts the seconds count; the last value stays shown as the total time.
        /// </summary>
        private void stopTimer()
        {
            timer.Stop();
            IsRunningImport = false;
        }
        /// <summary>
        /// One second per tick of the one-second interval, so ElapsedTimeToImport counts roughly in
        /// seconds.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // handle showin timer
            ElapsedTimeToImport += 1;
        }
        #endregion
    }
}
