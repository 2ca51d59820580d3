using System.Collections.ObjectModel;
using DrateZa.Pages;

namespace DrateZa.Helpers
{
    /// <summary>
    /// The filter page's settings and host lists, kept in the workspace so that they outlive the
    /// page. UnFilteredHosts is the workspace's host list.
    /// </summary>
    public class FilterHostsAndVulnerabilitiesHelper
    {
        public bool IpFilterEnabled { get; set; }
        public string IpFilterRangeFrom { get; set; } = "0.0.0.0";
        public string IpFilterRangeTo { get; set; } = "0.0.0.0";
        public bool SeverityFilterEnabled { get; set; }
        public FilterOperations SeverityFilterOperation { get; set; } = FilterOperations.equal_to;
        public SeverityLevel SeverityFilterSeverity { get; set; }
        public bool PortFilterEnabled { get; set; }
        public bool ComplianceCheckResultFilterEnabled { get; set; }
        public ComplianceCheckResultValue ComplianceCheckResultFilterValue { get; set; } = ComplianceCheckResultValue.PASSED;
        public ObservableCollection<Host> UnFilteredHosts { get; set; } = new ObservableCollection<Host>();
        public ObservableCollection<Host> FilteredHosts { get; set; } = new ObservableCollection<Host>();
        public ObservableCollection<Host> HostsWithFilteredVulnerabilities { get; set; } = new ObservableCollection<Host>();
    }
}
