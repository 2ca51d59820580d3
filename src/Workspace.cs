/*
 * Holds one session's data: the hosts in view, a separate collection of hidden hosts, the filter
 * helper and the names of reports already read. Setters only swap the stored instance and raise no
 * PropertyChanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DrateZa;

namespace DrateZa
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class Workspace:ObservableObject
    {
        private ObservableCollection<Host> _hosts = new ObservableCollection<Host>();
        /// <summary>
        /// Replacing this collection through the setter sends no notification, so bindings keep the
        /// old instance; adding to or removing from it does notify through ObservableCollection.
        /// </summary>
        public ObservableCollection<Host> Hosts
        {
            get
            {
                return this._hosts;
            }
            set
            {
                this._hosts = value;
            }
        }

        /// <summary>
        /// Hidden hosts are kept in their own collection, apart from Hosts.
        /// </summary>
        private ObservableCollection<Host> _hiddenHosts = new ObservableCollection<Host>();
        public ObservableCollection<Host> HiddenHosts
        {
            get
            {
                return this._hiddenHosts;
            }
            set
            {
                this._hiddenHosts = value;
            }
        }

        private Helpers.FilterHostsAndVulnerabilitiesHelper _filterHostsAndVulnerabilityHelper = new Helpers.FilterHostsAndVulnerabilitiesHelper();
        public Helpers.FilterHostsAndVulnerabilitiesHelper FilterHostsAndVulnerabilitiesHelper
        {
            get
            {
                return this._filterHostsAndVulnerabilityHelper;
            }
            set
            {
                this._filterHostsAndVulnerabilityHelper = value;
            }
        }

        /// <summary>
        /// A plain List, so unlike the host collections its additions raise no change notification.
        /// </summary>
        private List<string> _readReports = new List<string>();
        public List<string> ReadReports
        {
            get
            {
                return this._readReports;
            }
            set
            {
                this._readReports = value;
            }
        }
    }
}
