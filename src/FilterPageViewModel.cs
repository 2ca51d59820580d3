/*
 * Holds the filter page's settings and applies IP-range, severity and compliance-result filters to
 * a list of hosts. Settings and the three host collections are loaded from a
 * FilterHostsAndVulnerabilitiesHelper and written back to it, and that helper must be assigned
 * before the filter command runs. Each run first undoes the previous one: hosts taken out by the
 * IP filter go back to Hosts, and vulnerabilities moved into per-host copies go back to their
 * hosts. The enabled filters then run in a fixed order (IP, severity, compliance), each working
 * only on what the earlier ones left, and the result is saved back to the helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Net;
using DrateZa.Helpers;
using DrateZa.Pages;
using System.Windows.Input;

namespace DrateZa
{
    /// <summary>
    /// The settings setters raise PropertyChanged with the property's own name so bound controls
    /// update, while the three collection setters replace their field without raising anything.
    /// </summary>
    public class FilterPageViewModel : ObservableObject

    {
        IPAddress _ipFilterRangeFrom = IPAddress.Parse("0.0.0.0");
        IPAddress _ipFilterRangeTo = IPAddress.Parse("0.0.0.0");

        bool _ipFilterEnabled;
        bool _severityFilterEnabled;
        FilterOperations _severityFilterOperation = FilterOperations.equal_to;
        SeverityLevel _severityFilterSeverity;
        bool _portFilterEnabled;

        bool _complianceCheckResultFilterEnabled;

        public bool ComplianceCheckResultFilterEnabled
        {
            get { return _complianceCheckResultFilterEnabled; }
            set 
            { 
                _complianceCheckResultFilterEnabled = value;
                RaisePropertyChanged("ComplianceCheckResultFilterEnabled");
            }
        }

        /// <summary>
        /// With the default PASSED, only vulnerabilities whose compliance result parses to PASSED
        /// stay on their hosts when the compliance filter runs.
        /// </summary>
        ComplianceCheckResultValue _complianceCheckResultFilterValue = ComplianceCheckResultValue.PASSED;

        public ComplianceCheckResultValue ComplianceCheckResultFilterValue
        {
            get { return _complianceCheckResultFilterValue; }
            set 
            { 
                _complianceCheckResultFilterValue = value;
                RaisePropertyChanged("ComplianceCheckResultFilterValue");
            }
        }
        

        /// <summary>
        /// Hosts holds the hosts still shown, FilteredHosts holds those the IP filter took out, and
        /// HostsWithFilteredVulnerabilities holds one vulnerability-less copy per host, matched by
        /// IP and name, that collects the vulnerabilities hidden by the severity and compliance
        /// filters.
        /// </summary>
        ObservableCollection<Host> _hosts = new ObservableCollection<Host>();
        ObservableCollection<Host> _filteredHosts = new ObservableCollection<Host>();
        ObservableCollection<Host> _hostsWithFilteredVulnerabilities = new ObservableCollection<Host>();

        private string _status = "Waiting for user action";
        public string Status
        {
            get { return _status; }
            set 
            { 
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        public bool IpFilterEnabled
        {
            get { return _ipFilterEnabled; }
            set 
            { 
                _ipFilterEnabled = value;
                RaisePropertyChanged("IpFilterEnabled");
            }
        }

        public string IpFilterRangeFrom
        {
            get { return _ipFilterRangeFrom.ToString(); }
            set 
            { 
                // IPAddress.Parse throws on a null or malformed string, in which case the stored
                // bound stays unchanged and no change is raised.
                _ipFilterRangeFrom = IPAddress.Parse(value); 
                RaisePropertyChanged("IpFilterRangeFrom");
            }
        }
        public string IpFilterRangeTo
        {
            get { return _ipFilterRangeTo.ToString(); }
            set 
            { 
                _ipFilterRangeTo = IPAddress.Parse(value); 
                RaisePropertyChanged("IpFilterRangeTo");
            }
        }

        public bool SeverityFilterEnabled
        {
            get { return _severityFilterEnabled; }
            set 
            { 
                _severityFilterEnabled = value;
                RaisePropertyChanged("SeverityFilterEnabled");
            }
        }

        public FilterOperations SeverityFilterOperation
        {
            get { return _severityFilterOperation; }
            set 
            { 
                _severityFilterOperation = value;
                RaisePropertyChanged("SeverityFilterOperation");
            }
        }

        public SeverityLevel SeverityFilterSeverity
        {
            get { return _severityFilterSeverity; }
            set 
            { 
                _severityFilterSeverity = value;
                RaisePropertyChanged("SeverityFilterSeverity");
            }
        }

        public bool PortFilterEnabled
        {
            get { return _portFilterEnabled; }
            set 
            { 
                _portFilterEnabled = value;
                RaisePropertyChanged("PortFilterEnabled");
            }
        }

        /// <summary>
        /// Assigning a new collection to these properties raises no PropertyChanged.
        /// </summary>
        public ObservableCollection<Host> Hosts
        {
            get { return _hosts; }
            set { _hosts = value; }
        }

        public ObservableCollection<Host> FilteredHosts
        {
            get { return _filteredHosts; }
            set { _filteredHosts = value; }
        }

        public ObservableCollection<Host> HostsWithFilteredVulnerabilities
        {
            get { return _hostsWithFilteredVulnerabilities; }
            set { _hostsWithFilteredVulnerabilities = value; }
        }

        FilterHostsAndVulnerabilitiesHelper _filterHostsAndVulnerabilitiesHelper;

        public FilterHostsAndVulnerabilitiesHelper FilterHostsAndVulnerabilitiesHelper
        {
            get { return _filterHostsAndVulnerabilitiesHelper; }
            // need to load all the view elements from the filter hosts and vulnerabilities helper
            set 
            { 
                // The helper must not be null, because loading reads every setting from it at once
                // and the IP filter and the save step use it later.
                _filterHostsAndVulnerabilitiesHelper = value;
                loadFilterHostsAndVulnerabilitiesHelper();
            }
        }

        /// <summary>
        /// Copies each setting through the public setters, so change notifications fire, and adopts
        /// the helper's collections by reference. The helper's range strings must be valid IP
        /// addresses, or the IP setters throw partway through loading.
        /// </summary>
        private void loadFilterHostsAndVulnerabilitiesHelper()
        {
            IpFilterEnabled = _filterHostsAndVulnerabilitiesHelper.IpFilterEnabled;
            IpFilterRangeFrom = _filterHostsAndVulnerabilitiesHelper.IpFilterRangeFrom;
            IpFilterRangeTo = _filterHostsAndVulnerabilitiesHelper.IpFilterRangeTo;
            SeverityFilterEnabled = _filterHostsAndVulnerabilitiesHelper.SeverityFilterEnabled;
            SeverityFilterOperation = _filterHostsAndVulnerabilitiesHelper.SeverityFilterOperation;
            SeverityFilterSeverity = _filterHostsAndVulnerabilitiesHelper.SeverityFilterSeverity;
            PortFilterEnabled = _filterHostsAndVulnerabilitiesHelper.PortFilterEnabled;
            Hosts = _filterHostsAndVulnerabilitiesHelper.UnFilteredHosts;
            FilteredHosts = _filterHostsAndVulnerabilitiesHelper.FilteredHosts;
            HostsWithFilteredVulnerabilities = _filterHostsAndVulnerabilitiesHelper.HostsWithFilteredVulnerabilities;
            ComplianceCheckResultFilterEnabled = _filterHostsAndVulnerabilitiesHelper.ComplianceCheckResultFilterEnabled;
            ComplianceCheckResultFilterValue = _filterHostsAndVulnerabilitiesHelper.ComplianceCheckResultFilterValue;
        }

        /// <summary>
        /// Writes the settings and collection references back, so the helper ends up holding the
        /// same collection objects as this view model, including the fresh ones the reset step
        /// created.
        /// </summary>
        private void saveFilterHostsAndVulnerabilitiesHelper()
        {
            _filterHostsAndVulnerabilitiesHelper.IpFilterEnabled = IpFilterEnabled;
            _filterHostsAndVulnerabilitiesHelper.IpFilterRangeFrom = IpFilterRangeFrom;
            _filterHostsAndVulnerabilitiesHelper.IpFilterRangeTo = IpFilterRangeTo;
            _filterHostsAndVulnerabilitiesHelper.SeverityFilterEnabled = SeverityFilterEnabled;
            _filterHostsAndVulnerabilitiesHelper.SeverityFilterOperation = SeverityFilterOperation;
            _filterHostsAndVulnerabilitiesHelper.SeverityFilterSeverity = SeverityFilterSeverity;
            _filterHostsAndVulnerabilitiesHelper.PortFilterEnabled = PortFilterEnabled;
            _filterHostsAndVulnerabilitiesHelper.UnFilteredHosts = Hosts;
            _filterHostsAndVulnerabilitiesHelper.FilteredHosts = FilteredHosts;
            _filterHostsAndVulnerabilitiesHelper.HostsWithFilteredVulnerabilities = HostsWithFilteredVulnerabilities;
            _filterHostsAndVulnerabilitiesHelper.ComplianceCheckResultFilterEnabled = ComplianceCheckResultFilterEnabled;
            _filterHostsAndVulnerabilitiesHelper.ComplianceCheckResultFilterValue = ComplianceCheckResultFilterValue;
        }

        public MainWindowViewModel MainWindowViewModel { get; set; }

        /// <summary>
        /// Each read builds a new RelayCommand that wraps the same execute method.
        /// </summary>
        public ICommand ExecuteFiltersCommand
        {
            get
            {
                return new RelayCommand(() => executeFiltersCommandExecute());
            }
        }

        private void executeFiltersCommandExecute()
        {
            // Undoing the last run first makes every run start from the full set of hosts and
            // vulnerabilities, so executing again after changing a setting does not filter an
            // already filtered list.
            resetFilters();

            // execute filters and create two data sources, one for filtered one for 
            // a temporary hosts and vulnerabilities report
            if (IpFilterEnabled)
            {
                // IP filtering runs first, so the severity and compliance filters only visit hosts
                // that are still in range.
                ipFilterExecute();
            }
            if (SeverityFilterEnabled) 
            { 
                severityFilterExecute();
            }
            if (ComplianceCheckResultFilterEnabled)
            {
                // When severity also ran, compliance reuses the same host copies and only sees the
                // vulnerabilities severity kept, so a vulnerability stays visible only if it
                // passes both.
                complianceCheckResultFilterExecute();
            }

            // Saving after filtering leaves the helper holding this run's result for the next
            // load.
            saveFilterHostsAndVulnerabilitiesHelper();

            Status = "Filter executed";

        }

        /// <summary>
        /// Afterwards Hosts again holds every host, each vulnerability moved out earlier is back on
        /// its host marked visible, and both side collections are replaced with empty ones.
        /// </summary>
        private void resetFilters()
        {
            resetHostFilters();
            resetVulnerabilityFilters();
        }

        private void resetHostFilters()
        {
            // move all hosts Filtered hosts back to the original host data source
            foreach (Host host in _filteredHosts)
            {
                // Restored hosts are added at the end, so host order can change between runs, and
                // Is_filtered keeps whatever the IP filter last set.
                _hosts.Add(host);
            }
            FilteredHosts = new ObservableCollection<Host>();
        }

        private void resetVulnerabilityFilters()
        {
            foreach (Host filteredHost in _hostsWithFilteredVulnerabilities)
            {
                // Hosts are matched on both IP and name because the copies are separate objects
                // from the hosts in Hosts.
                Host host = null;
                foreach (Host hostInHosts in Hosts)
                {
                    if (hostInHosts.Host_ip == filteredHost.Host_ip & hostInHosts.Host_name == filteredHost.Host_name)
                    {
                        host = hostInHosts;
                        break;
                    }
                }
                foreach (Vulnerability vulnerability in filteredHost.Vulnerabilities)
                {
                    // Each restored vulnerability is marked visible again before it is put back on
                    // the host it came from.
                    vulnerability.InVisible = false;
                    host.AddVulnerability(vulnerability);
                }
            }

            // This assigns the field directly, so the helper keeps the old collection until the
            // run saves.
            _hostsWithFilteredVulnerabilities = new ObservableCollection<Host>();
        }

        /// <summary>
        /// Called after the IP loop finishes rather than inside it, so the collection being
        /// enumerated is not changed during the loop.
        /// </summary>
        private void removeFilteredHosts()
        {
            foreach (Host host in _filteredHosts)
            {
                if (_hosts.Contains(host))
                {
                    _hosts.Remove(host);
                }
            }
        }

        /// <summary>
        /// Takes the hidden vulnerabilities off the hosts in Hosts, leaving them only in the
        /// copies. It runs after the scanning loops so that no host's Vulnerabilities list changes
        /// while it is being enumerated.
        /// </summary>
        private void removeFilteredVulnerabilities()
        {
            // need to remove all vulnerabilities from the original host
            foreach (Host filteredHost in _hostsWithFilteredVulnerabilities)
            {
                Host host = null;
                foreach (Host hostInHosts in Hosts)
                {
                    if (hostInHosts.Host_ip == filteredHost.Host_ip & hostInHosts.Host_name == filteredHost.Host_name)
                    {
                        host = hostInHosts;
                        break;
                    }
                }
                foreach (Vulnerability vulnerability in filteredHost.Vulnerabilities)
                {
                    host.RemoveVulnerability(vulnerability);
                }
            }
        }

        /// <summary>
        /// doHostExists and getHost use the same IP-and-name match, and getHost returns the first
        /// match or null.
        /// </summary>
        private bool doHostExists(Host host, ObservableCollection<Host> hosts)
        {
            foreach (Host h in hosts)
            {
                if (h.Host_ip == host.Host_ip & h.Host_name == host.Host_name)
                {
                    return true;
                }
            }
            return false;
        }

        private Host getHost(Host host, ObservableCollection<Host> hosts)
        {
            foreach (Host h in hosts)
            {
                if (h.Host_ip == host.Host_ip & h.Host_name == host.Host_name)
                {
                    return h;
                }
            }
            return null;
        }

        /// <summary>
        /// Hosts whose address falls inside the inclusive range stay, while the others get
        /// Is_filtered set and are moved to FilteredHosts. For example, a host whose integer equals
        /// either bound is kept, since both comparisons use &lt;=.
        /// </summary>
        private void ipFilterExecute()
        {
            long ipInRangeFrom = IpAddressHelper.ToInteger(_ipFilterRangeFrom);
            long ipInRangeTo = IpAddressHelper.ToInteger(_ipFilterRangeTo);

            // Iterates the helper's UnFilteredHosts, which loading made the same collection as
            // Hosts, so removal has to wait until removeFilteredHosts runs.
            foreach (Host host in _filterHostsAndVulnerabilitiesHelper.UnFilteredHosts)
            {
                // Host_ip must parse as an IP address, otherwise IPAddress.Parse throws and the
                // run stops here.
                long ipInRange = IpAddressHelper.ToInteger(IPAddress.Parse(host.Host_ip));
                if (ipInRangeFrom <= ipInRange & ipInRange <= ipInRangeTo)
                {
                    host.Is_filtered = false;
                }
                else
                {
                    host.Is_filtered = true;
                    _filteredHosts.Add(host);
                }
            }
            removeFilteredHosts();
        }

        /// <summary>
        /// Vulnerabilities whose Compliance_result parses to the chosen value stay visible. All
        /// others, including results that do not parse, are hidden and collected in the host's
        /// copy.
        /// </summary>
        private void complianceCheckResultFilterExecute()
        {
            foreach (Host host in Hosts)
            {
                // A copy made by the severity filter earlier in the same run is reused, so each
                // host has a single copy holding everything hidden for it.
                bool hostExists = doHostExists(host, _hostsWithFilteredVulnerabilities);

                Host filteredHost = null;

                if (!hostExists)
                {
                    filteredHost = host.CopyWithoutVulnerabilities();
                    _hostsWithFilteredVulnerabilities.Add(filteredHost);
                }
                else
                {
                    filteredHost = getHost(host, _hostsWithFilteredVulnerabilities);
                }               

                foreach (Vulnerability vulnerability in host.Vulnerabilities)
                {
                    try
                    {
                        ComplianceCheckResultValue value = ComplianceCheckResultValue.PASSED;
                        if (Enum.TryParse(vulnerability.Compliance_result, out value))
                        {
                            // determines if this needs to be filtered
                            if ((ComplianceCheckResultValue)Enum.Parse(typeof(ComplianceCheckResultValue), vulnerability.Compliance_result) == ComplianceCheckResultFilterValue)
                            {
                                vulnerability.InVisible = false;

                            }
                            else
                            {
                                vulnerability.InVisible = true;
                                filteredHost.AddVulnerability(vulnerability);
                            }
                        }
                        else
                        {
                            // if the value can't be parsed it should be filtered
                            vulnerability.InVisible = true;
                            filteredHost.AddVulnerability(vulnerability);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one vulnerability is logged, and the loop moves on to the
                        // next one.
                        Log.log.Error(e.Message);
                        Log.log.Error(e.ToString());
                    }
                }
                // Runs once per host, so the hidden vulnerabilities found so far are taken off
                // their hosts before the next host is scanned.
                removeFilteredVulnerabilities();
            }
        }

        /// <summary>
        /// Compares each vulnerability's parsed Severity with SeverityFilterSeverity using the
        /// chosen operation. Enum comparison uses the underlying numbers, so the order in which
        /// SeverityLevel declares its levels decides what larger and smaller mean.
        /// </summary>
        private void severityFilterExecute()
        {
                // Every host in Hosts gets a copy in HostsWithFilteredVulnerabilities even if none
                // of its vulnerabilities end up hidden, and for an operation outside the five
                // branches the copies stay empty.
                foreach (Host host in Hosts)
            {
                bool hostExists = doHostExists(host, _hostsWithFilteredVulnerabilities);

                Host filteredHost = null;

                if (!hostExists)
                {
                    filteredHost = host.CopyWithoutVulnerabilities();
                    _hostsWithFilteredVulnerabilities.Add(filteredHost);
                }
                else
                {
                    filteredHost = getHost(host, _hostsWithFilteredVulnerabilities);
                }

                
                // need to go through all vulnerabilities and filter each host
                // the non remaining vulnerabilities are collected in a copy of the host



                if (SeverityFilterOperation == FilterOperations.equal_to)
                {
                    foreach (Vulnerability vulnerability in host.Vulnerabilities)
                    {
                        // Enum.Parse throws for a Severity string that names no SeverityLevel, and
                        // this method does not catch it.
                        if ((SeverityLevel)Enum.Parse(typeof(SeverityLevel), vulnerability.Severity) == SeverityFilterSeverity)
                        {
                            vulnerability.InVisible = false;
                        }
                        else
                        {
                            vulnerability.InVisible = true;
                            filteredHost.AddVulnerability(vulnerability);
                        }
                    }
                }
                else if (SeverityFilterOperation == FilterOperations.larger_than)
                {
                    foreach (Vulnerability vulnerability in host.Vulnerabilities)
                    {
                        // Strictly greater, so a vulnerability at exactly the chosen level is
                        // hidden here but kept by larger_than_or_equal.
                        if ((SeverityLevel)Enum.Parse(typeof(SeverityLevel), vulnerability.Severity) > SeverityFilterSeverity)
                        {
                            vulnerability.InVisible = false;
                        }
                        else
                        {
                            vulnerability.InVisible = true;
                            filteredHost.AddVulnerability(vulnerability);
                        }
                    }
                }
                else if (SeverityFilterOperation == FilterOperations.larger_than_or_equal)
                {
                    foreach (Vulnerability vulnerability in host.Vulnerabilities)
                    {
                        if ((SeverityLevel)Enum.Parse(typeof(SeverityLevel), vulnerability.Severity) >= SeverityFilterSeverity)
                        {
                            vulnerability.InVisible = false;
                        }
                        else
                        {
                            vulnerability.InVisible = true;
                            filteredHost.AddVulnerability(vulnerability);
                        }
                    }
                }
                else if (SeverityFilterOperation == FilterOperations.smaller_than)
                {
                    foreach (Vulnerability vulnerability in host.Vulnerabilities)
                    {
                        // Strictly smaller, so a vulnerability at exactly the chosen level is
                        // hidden here but kept by smaller_than_or_equal.
                        if ((SeverityLevel)Enum.Parse(typeof(SeverityLevel), vulnerability.Severity) < SeverityFilterSeverity)
                        {
                            vulnerability.InVisible = false;
                        }
                        else
                        {
                            vulnerability.InVisible = true;
                            filteredHost.AddVulnerability(vulnerability);
                        }
                    }
                }
                else if (SeverityFilterOperation == FilterOperations.smaller_than_or_equal)
                {
                    foreach (Vulnerability vulnerability in host.Vulnerabilities)
                    {
                        if ((SeverityLevel)Enum.Parse(typeof(SeverityLevel), vulnerability.Severity) <= SeverityFilterSeverity)
                        {
                            vulnerability.InVisible = false;
                        }
                        else
                        {
                            vulnerability.InVisible = true;
                            filteredHost.AddVulnerability(vulnerability);
                        }
                    }
                }
            }
                // The hidden vulnerabilities are removed from their original hosts only after
                // every host has been scanned.
                removeFilteredVulnerabilities();
        }
    }
}
