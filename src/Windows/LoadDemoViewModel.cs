/*
 * Reads the demo Nessus file from the demo folder under the program's base directory, appends its
 * hosts to Hosts and reports the outcome in Status.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using DrateZa.Parsers;

namespace DrateZa.Windows
{
    /// <summary>
    /// Loads the demo scan that ships beside the program into the workspace's hosts.
    /// </summary>
    public class LoadDemoViewModel : ObservableObject
    {
        private string _status = string.Empty;

        public ObservableCollection<Host> Hosts { get; set; } = new ObservableCollection<Host>();

        public string DemoFilePath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo", "demo.nessus");

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        public ICommand LoadNessusDemoResultsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // All six import flags are passed as true; a null result is treated below as
                    // no hosts.
                    ObservableCollection<Host> demoHosts = new NessusParser().ImportFile(DemoFilePath, out string error, true, true, true, true, true, true);
                    foreach (Host host in demoHosts ?? new ObservableCollection<Host>())
                    {
                        // Hosts is added to, not replaced, so hosts already in the collection
                        // stay.
                        Hosts.Add(host);
                    }
                    // If the parser reports no error but yields null or zero hosts, a message
                    // naming the path is built here, so Status does not report success for an
                    // empty load.
                    if (error == string.Empty && (demoHosts == null || demoHosts.Count == 0))
                    {
                        error = "The demo file " + DemoFilePath + " could not be read";
                    }
                    Status = error == string.Empty ? "Demo results loaded" : error;
                });
            }
        }
    }
}
