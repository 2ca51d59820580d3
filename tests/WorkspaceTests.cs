using System;
using System.IO;
using System.Linq;
using DrateZa;
using DrateZa.Pages;
using DrateZa.Parsers;
using DrateZa.Windows;
using Xunit;

namespace JalvaTor.Tests
{
    public class WorkspaceTests
    {
        private static void loadDemo(MainWindowViewModel mainWindowViewModel)
        {
            // The demo view model gets the workspace collection itself, not a copy; the demo
            // command adds its hosts to it directly.
            new LoadDemoViewModel { Hosts = mainWindowViewModel.Workspace.Hosts }.LoadNessusDemoResultsCommand.Execute(null);
        }

        [Fact]
        public void TheDemoCommandFillsTheWorkspaceFromTheShippedScan()
        {
            MainWindowViewModel mainWindowViewModel = new MainWindowViewModel();

            loadDemo(mainWindowViewModel);

            Assert.Equal(new[] { "192.0.2.10", "192.0.2.20", "192.0.2.30" }, mainWindowViewModel.Workspace.Hosts.Select(h => h.Host_ip));
            Assert.Equal(6, mainWindowViewModel.Workspace.Hosts.Sum(h => h.Vulnerabilities.Count));
            // Assert.Same checks that the page shares the collection instance, not just equal
            // contents.
            Assert.Same(mainWindowViewModel.Workspace.Hosts, mainWindowViewModel.VulnerabilityPageViewModel.Hosts);
        }

        private static void filterOnAddressAndSeverity(FilterPageViewModel filter)
        {
            filter.IpFilterEnabled = true;
            filter.IpFilterRangeFrom = "192.0.2.1";
            filter.IpFilterRangeTo = "192.0.2.25";
            filter.SeverityFilterEnabled = true;
            filter.SeverityFilterOperation = FilterOperations.larger_than_or_equal;
            filter.SeverityFilterSeverity = SeverityLevel.High;
            filter.ExecuteFiltersCommand.Execute(null);
        }

        [Fact]
        public void ASavedWorkspaceLoadsBackIntoTheSameHostsAndFindingsAndItsFilterState()
        {
            MainWindowViewModel saved = new MainWindowViewModel();
            loadDemo(saved);
            // The workspace is saved with both filters on, so the file has to keep hidden findings
            // and the filter settings.
            filterOnAddressAndSeverity(saved.FilterPageViewModel);
            string file = Path.Combine(TestFiles.Folder(), "work.nsav");
            MainWindowViewModel loaded = new MainWindowViewModel();

            Assert.True(saved.SaveWorkspace(file, out string saveError));
            Assert.True(loaded.LoadWorkspace(file, out string loadError));

            Assert.Equal(saved.Workspace.Hosts.Select(h => h.Host_name + h.Host_ip + h.Operating_system), loaded.Workspace.Hosts.Select(h => h.Host_name + h.Host_ip + h.Operating_system));
            var before = saved.Workspace.Hosts.SelectMany(h => h.Vulnerabilities).ToList();
            var after = loaded.Workspace.Hosts.SelectMany(h => h.Vulnerabilities).ToList();
            Assert.Equal(before.Select(v => (v.Plugin_id, v.Severity, v.Severity_number, v.Port, v.Cvss3_base_score, v.Solution)), after.Select(v => (v.Plugin_id, v.Severity, v.Severity_number, v.Port, v.Cvss3_base_score, v.Solution)));
            Assert.Same(loaded.Workspace.Hosts, loaded.ImportFromToolPageViewModel.Hosts);
            Assert.True(loaded.FilterPageViewModel.IpFilterEnabled);
            // Turning the filters off and running them again brings back all 3 hosts and 6
            // findings, so the loaded workspace still holds what the filters hid.
            loaded.FilterPageViewModel.IpFilterEnabled = false;
            loaded.FilterPageViewModel.SeverityFilterEnabled = false;
            loaded.FilterPageViewModel.ExecuteFiltersCommand.Execute(null);
            Assert.Equal(3, loaded.Workspace.Hosts.Count);
            Assert.Equal(6, loaded.Workspace.Hosts.Sum(h => h.Vulnerabilities.Count));
            // Loading a file that does not exist returns false and fills the error text instead of
            // throwing.
            Assert.False(loaded.LoadWorkspace(Path.Combine(TestFiles.Folder(), "missing.nsav"), out string missingError));
            Assert.NotEqual("", missingError);
        }

        [Fact]
        public void TheFiltersHideHostsOutsideTheRangeAndLowerFindingsAndARunWithoutThemBringsAllBack()
        {
            MainWindowViewModel mainWindowViewModel = new MainWindowViewModel();
            loadDemo(mainWindowViewModel);
            FilterPageViewModel filter = mainWindowViewModel.FilterPageViewModel;

            filterOnAddressAndSeverity(filter);

            var hosts = mainWindowViewModel.Workspace.Hosts;
            Assert.Equal(new[] { "192.0.2.10", "192.0.2.20" }, hosts.Select(h => h.Host_ip));
            // Hidden findings are taken out of each host's Vulnerabilities, so only the High and
            // Critical ones are counted here.
            Assert.Equal(new[] { "High", "Critical" }, hosts.SelectMany(h => h.Vulnerabilities).Select(v => v.Severity));

            filter.ComplianceCheckResultFilterEnabled = true;
            filter.ExecuteFiltersCommand.Execute(null);
            // Running the filters twice with the compliance filter on gives the same hosts as
            // before, so a second run does not narrow the result again.
            filter.ExecuteFiltersCommand.Execute(null);

            Assert.Equal("Filter executed", filter.Status);
            Assert.Equal(new[] { "192.0.2.10", "192.0.2.20" }, hosts.Select(h => h.Host_ip));

            filter.IpFilterEnabled = false;
            filter.SeverityFilterEnabled = false;
            filter.ComplianceCheckResultFilterEnabled = false;
            filter.ExecuteFiltersCommand.Execute(null);

            // After the filters are cleared the host order may differ, so the addresses are sorted
            // before comparing. All six findings come back, and none stays marked InVisible.
            Assert.Equal(new[] { "192.0.2.10", "192.0.2.20", "192.0.2.30" }, hosts.Select(h => h.Host_ip).OrderBy(ip => ip));
            Assert.Equal(6, hosts.Sum(h => h.Vulnerabilities.Count));
            Assert.DoesNotContain(hosts.SelectMany(h => h.Vulnerabilities), v => v.InVisible);
        }

        [Fact]
        public void SavingEditedHostsWritesTheHostNameIntoTheFindingsAndTheReportNameOnlyWhereItWasChanged()
        {
            MainWindowViewModel mainWindowViewModel = new MainWindowViewModel();
            loadDemo(mainWindowViewModel);
            Host web = mainWindowViewModel.Workspace.Hosts[0];
            Host db = mainWindowViewModel.Workspace.Hosts[1];
            // Set before editing, so the assert can show that a report name is written only where
            // it was edited.
            db.Vulnerabilities[1].ReportName = "r2";
            EditHostViewModel editHostViewModel = new EditHostViewModel { Hosts = new System.Collections.ObjectModel.ObservableCollection<Host> { web, db } };

            editHostViewModel.PopulateHosts();
            editHostViewModel.EditedHosts[0].Host_name = "www.demo.example";
            editHostViewModel.EditedHosts[0].ReportName = "January scan";
            editHostViewModel.EditedHosts[1].Operating_system = "Linux";
            // For web, the new host name and report name are written into every finding, and
            // Host_ip is unchanged. For db only the operating system was edited, so its findings
            // keep "demo.nessus" and "r2".
            editHostViewModel.SaveResultsCommand.Execute(null);

            Assert.Equal(new[] { "www.demo.example", "192.0.2.10" }, new[] { web.Host_name, web.Host_ip });
            Assert.All(web.Vulnerabilities, v => Assert.Equal(new[] { "www.demo.example", "January scan" }, new[] { v.Host_name, v.ReportName }));
            Assert.Equal("Linux", db.Operating_system);
            Assert.Equal(new[] { "demo.nessus", "r2" }, db.Vulnerabilities.Select(v => v.ReportName));
        }
    }
}
