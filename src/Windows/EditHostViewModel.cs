using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DrateZa.Windows
{
    /// <summary>
    /// Edits the host fields of the selected hosts, one grid row per host. A row is a flat item
    /// of the host and its first finding, so it carries the report name too.
    /// </summary>
    public class EditHostViewModel : ObservableObject
    {
        private ObservableCollection<HostVulnerabilityItem> _editedHosts = new ObservableCollection<HostVulnerabilityItem>();

        public ObservableCollection<Host> Hosts { get; set; } = new ObservableCollection<Host>();

        public ObservableCollection<HostVulnerabilityItem> EditedHosts
        {
            get { return _editedHosts; }
            set
            {
                _editedHosts = value;
                RaisePropertyChanged("EditedHosts");
            }
        }

        public void PopulateHosts()
        {
            EditedHosts = new ObservableCollection<HostVulnerabilityItem>(Hosts.Select(h => new HostVulnerabilityItem(h, h.Vulnerabilities.FirstOrDefault() ?? new Vulnerability())));
        }

        /// <summary>
        /// Writes each row back into its host; the host name also goes into the host's findings,
        /// and the report name too when it was changed in the row.
        /// </summary>
        public ICommand SaveResultsCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    for (int i = 0; i < EditedHosts.Count; i++)
                    {
                        bool reportNameChanged = EditedHosts[i].ReportName != Hosts[i].Vulnerabilities.FirstOrDefault()?.ReportName;
                        HostVulnerabilityItem.CopyProperties(EditedHosts[i], Hosts[i]);
                        foreach (Vulnerability vulnerability in Hosts[i].Vulnerabilities)
                        {
                            vulnerability.Host_name = EditedHosts[i].Host_name;
                            if (reportNameChanged)
                            {
                                vulnerability.ReportName = EditedHosts[i].ReportName;
                            }
                        }
                    }
                });
            }
        }
    }
}
