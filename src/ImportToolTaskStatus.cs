/*
 * Holds the progress of one imported file for data binding: each property stores its value and
 * then raises a change event named after itself, on every set, even when the value is unchanged.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace DrateZa
{
    /// <summary>
    /// One file of an import run: its size in KB, its task and what the task found.
    /// </summary>
    public class ImportToolTaskStatus : ObservableObject
    {
        private int _id;
        private long _fileSize;
        private string _status;
        private string _targetFile;
        private int _timeToImport;
        /// <summary>
        /// The import task, which yields a host collection.
        /// </summary>
        private Task<ObservableCollection<Host>> _t;
        private int _hosts;
        private int _vulnerabilities;

        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                // The name passed here must match the property's name exactly, or bound views miss
                // the change; the same holds for each setter below.
                RaisePropertyChanged("Id");
            }
        }

        public long FileSize
        {
            get { return _fileSize; }
            set
            {
                _fileSize = value;
                RaisePropertyChanged("FileSize");
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        public string TargetFile
        {
            get { return _targetFile; }
            set
            {
                _targetFile = value;
                RaisePropertyChanged("TargetFile");
            }
        }

        public int TimeToImport
        {
            get { return _timeToImport; }
            set
            {
                _timeToImport = value;
                RaisePropertyChanged("TimeToImport");
            }
        }

        public Task<ObservableCollection<Host>> T
        {
            get { return _t; }
            set
            {
                _t = value;
                RaisePropertyChanged("T");
            }
        }

        /// <summary>
        /// Hosts and Vulnerabilities are plain counts, not collections, unlike the task's result.
        /// </summary>
        public int Hosts
        {
            get { return _hosts; }
            set
            {
                _hosts = value;
                RaisePropertyChanged("Hosts");
            }
        }

        public int Vulnerabilities
        {
            get { return _vulnerabilities; }
            set
            {
                _vulnerabilities = value;
                RaisePropertyChanged("Vulnerabilities");
            }
        }
    }
}
