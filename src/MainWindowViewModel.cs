using System;
using System.Collections.ObjectModel;
using System.IO;
using DrateZa.Models;
using DrateZa.Pages;
using DrateZa.ViewModel;
using Newtonsoft.Json;

namespace DrateZa
{
    /// <summary>
    /// The main window's state: one workspace whose hosts every page shares, and the pages' view
    /// models, kept while the window is open.
    /// </summary>
    public class MainWindowViewModel : ObservableObject
    {
        private readonly Workspace _workspace = new Workspace();
        private ReportWordPageViewModel _reportWordPageViewModel;

        public MainWindowViewModel()
        {
            ImportFromToolPageViewModel = new ImportFromToolPageViewModel { Hosts = _workspace.Hosts };
            VulnerabilityPageViewModel = new VulnerabilityPageViewModel { Hosts = _workspace.Hosts };
            _workspace.FilterHostsAndVulnerabilitiesHelper.UnFilteredHosts = _workspace.Hosts;
            FilterPageViewModel = new FilterPageViewModel { MainWindowViewModel = this, FilterHostsAndVulnerabilitiesHelper = _workspace.FilterHostsAndVulnerabilitiesHelper };
            SaveWorkspacePageViewModel = new SaveWorkspacePageViewModel { MainWindowViewModel = this };
            LoadWorkspacePageViewModel = new LoadWorkspacePageViewModel { MainWindowViewModel = this };
        }

        public Workspace Workspace
        {
            get { return _workspace; }
        }

        /// <summary>
        /// The program holds no update source, so no update is ever announced.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return false; }
        }

        /// <summary>
        /// The findings of the hosts selected on the vulnerabilities page.
        /// </summary>
        public ObservableCollection<Vulnerability> SelectedHostsVulnerabilities
        {
            get { return VulnerabilityPageViewModel.SelectedHostsVulnerabilities; }
        }

        public ImportFromToolPageViewModel ImportFromToolPageViewModel { get; }
        public VulnerabilityPageViewModel VulnerabilityPageViewModel { get; }
        public FilterPageViewModel FilterPageViewModel { get; }
        public SaveWorkspacePageViewModel SaveWorkspacePageViewModel { get; }
        public LoadWorkspacePageViewModel LoadWorkspacePageViewModel { get; }

        /// <summary>
        /// Made when the report page is first opened, since it reads the templates and plugins.
        /// Its hosts are the workspace's and its selected hosts the vulnerabilities page's current
        /// selection, each time it is handed out.
        /// </summary>
        public ReportWordPageViewModel ReportWordPageViewModel
        {
            get
            {
                if (_reportWordPageViewModel == null)
                {
                    _reportWordPageViewModel = new ReportWordPageViewModel();
                }
                _reportWordPageViewModel.Hosts = _workspace.Hosts;
                _reportWordPageViewModel.SelectedHosts = VulnerabilityPageViewModel.SelectedHosts;
                return _reportWordPageViewModel;
            }
        }

        /// <summary>
        /// Writes the workspace as JSON to a .nsav file.
        /// </summary>
        public bool SaveWorkspace(string fileName, out string error)
        {
            error = string.Empty;
            try
            {
                File.WriteAllText(fileName, JsonConvert.SerializeObject(_workspace, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads a .nsav file; its hosts, read reports and filter state replace the workspace's,
        /// in the same host list that the pages show.
        /// </summary>
        public bool LoadWorkspace(string fileName, out string error)
        {
            error = string.Empty;
            try
            {
                Workspace loaded = JsonConvert.DeserializeObject<Workspace>(File.ReadAllText(fileName));
                _workspace.Hosts.Clear();
                foreach (Host host in loaded.Hosts)
                {
                    _workspace.Hosts.Add(host);
                }
                _workspace.ReadReports = loaded.ReadReports;
                loaded.FilterHostsAndVulnerabilitiesHelper.UnFilteredHosts = _workspace.Hosts;
                _workspace.FilterHostsAndVulnerabilitiesHelper = loaded.FilterHostsAndVulnerabilitiesHelper;
                FilterPageViewModel.FilterHostsAndVulnerabilitiesHelper = _workspace.FilterHostsAndVulnerabilitiesHelper;
                return true;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                error = ex.Message;
                return false;
            }
        }
    }
}
