/*
 * Code-behind for a WPF page that shows vulnerabilities. It fills a tool-selection combo box,
 * copies grid and list selections into the VulnerabilityPageViewModel held in DataContext, runs
 * that view model's edit command on a double-click, and shows or hides the grid's columns for the
 * chosen tool. Neither selection handler adds to or removes from collections the view model
 * already holds. Each call builds new ObservableCollection instances and assigns them, so the view
 * model gets a fresh snapshot on every selection change. Choosing hosts also clears IsSelected on
 * every vulnerability of those hosts before they are published.
 */
using System.Collections.ObjectModel;
using System;
using System.Windows;
using System.Windows.Controls;
using DrateZa.Models;
using System.Windows.Input;

namespace DrateZa.Pages
{
    public partial class VulnerabilitiesAllPage : Page
    {
        /// <summary>
        /// Builds the page and fills the tool combo box. DataContext is not assigned here. Every
        /// handler below casts it to VulnerabilityPageViewModel, so it must hold one before any
        /// selection or double-click reaches them.
        /// </summary>
        public VulnerabilitiesAllPage()
        {
            // Must stay first. Until it runs, the fields for the XAML-named controls, including
            // cbOptimizeColumnsForTool and every dgtc column, are still null, so filling the combo
            // box earlier would throw a NullReferenceException.
            InitializeComponent();
            // Leaves the combo box with "ALL" selected, which is the entry whose branch in
            // cbOptimizeColumnsForTool_SelectionChanged makes every grid column visible.
            loadOptimizeColumnsForToolComboBox();
        }

        /// <summary>
        /// Appends the eight fixed entries in a set order and selects index 0. Items.Add appends
        /// rather than replaces, so a second call would list every entry twice. The only call is in
        /// the constructor.
        /// </summary>
        private void loadOptimizeColumnsForToolComboBox()
        {
            // This entry goes first so that SelectedIndex 0 picks it. Its lowercase form, "all",
            // is the first literal the column handler tests.
            cbOptimizeColumnsForTool.Items.Add("ALL");
            // Each entry's text, once lowercased, must equal one of the literals compared in
            // cbOptimizeColumnsForTool_SelectionChanged. For example, "Nexpose" becomes "nexpose"
            // and reaches that branch. An entry added here without a matching branch falls through
            // to the else branch, which only logs an error.
            cbOptimizeColumnsForTool.Items.Add("Burp");
            cbOptimizeColumnsForTool.Items.Add("MBSA");
            cbOptimizeColumnsForTool.Items.Add("NCATS");
            cbOptimizeColumnsForTool.Items.Add("Nessus");
            cbOptimizeColumnsForTool.Items.Add("Nexpose");
            cbOptimizeColumnsForTool.Items.Add("Nmap");
            cbOptimizeColumnsForTool.Items.Add("OpenVAS");
            // With plain string items and no SelectedValuePath, the combo box's SelectedValue is
            // the selected string itself. The column handler reads that value and lowercases it.
            cbOptimizeColumnsForTool.SelectedIndex = 0;
        }

        /// <summary>
        /// Copies the grid's current multi-row selection into the view model. It reads every
        /// selected row from the sending DataGrid, puts them in a new
        /// ObservableCollection&lt;Vulnerability&gt; and assigns it to SelectedVulnerabilities,
        /// replacing the previous instance. For example, with rows A and B selected, Ctrl+clicking
        /// C produces a three-item collection. Clearing the selection produces an empty collection,
        /// not null.
        /// </summary>
        private void SelectedVulnerabilities_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The direct cast requires DataContext to be a VulnerabilityPageViewModel. Any other
            // type throws InvalidCastException here, and the other handlers share the same
            // precondition.
            VulnerabilityPageViewModel vulnviewmodel = (VulnerabilityPageViewModel)DataContext;
            // The sender is taken as the DataGrid the handler is attached to. The loop reads its
            // SelectedItems rather than e.AddedItems, so the result is the whole current
            // selection, not just the rows that changed in this event.
            DataGrid selectedvulns = sender as DataGrid;
            // A new collection is made for every event. Code still holding the previous
            // SelectedVulnerabilities instance keeps the old snapshot and must read the property
            // again to see the new selection.
            ObservableCollection<Vulnerability> newselectedvulns = new ObservableCollection<Vulnerability>();

            // Because the whole selection is walked, an empty selection leaves newselectedvulns
            // empty, and that empty collection still replaces the previous one.
            foreach (object item in selectedvulns.SelectedItems)
            {
                // The as-cast turns any selected item that is not a Vulnerability into null, and
                // that null is still added to the collection.
                Vulnerability vuln = item as Vulnerability;
                newselectedvulns.Add(vuln);
            }

            // The snapshot is published in one assignment after the loop, so the view model never
            // receives a partly filled selection.
            vulnviewmodel.SelectedVulnerabilities = newselectedvulns;
        }

        /// <summary>
        /// Handles selection in the host list. It copies the selected Host objects into a new
        /// SelectedHosts collection, then flattens all their vulnerabilities into a new
        /// SelectedHostsVulnerabilities collection, clearing IsSelected on each one. For example,
        /// selecting H1 with three vulnerabilities and H2 with two gives SelectedHosts [H1, H2] and
        /// five vulnerabilities, H1's three then H2's two, all with IsSelected false. An empty host
        /// selection gives two empty collections.
        /// </summary>
        private void HostInformationVulnerabilityListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Both collections below are published to this view model instance.
            VulnerabilityPageViewModel vulnviewmodel = (VulnerabilityPageViewModel)DataContext;
            ObservableCollection<Host> selectedhosts = new ObservableCollection<Host>();
            // This collection is filled by the nested loop and assigned only after every host has
            // been walked.
            ObservableCollection<Vulnerability> selectedhostsvulnerabilities = new ObservableCollection<Vulnerability>();

            // Reads the named HostInformationVulnerabilityListView directly rather than the
            // sender. The foreach casts each selected item to Host explicitly, so an item of any
            // other type throws InvalidCastException.
            foreach (Host host in HostInformationVulnerabilityListView.SelectedItems)
            {
                // Copying into a new collection, instead of handing over SelectedItems itself,
                // gives the view model a list that does not change later as the ListView selection
                // changes.
                selectedhosts.Add(host);
            }

            // SelectedHosts is set before the flattening loop. That loop reads the hosts back
            // through the property, not from the local list, so the vulnerabilities gathered are
            // those of whatever the getter returns right after this assignment.
            vulnviewmodel.SelectedHosts = selectedhosts;

            // Hosts are visited in SelectedHosts order. A host whose Vulnerabilities collection is
            // empty adds nothing.
            foreach (Host host in vulnviewmodel.SelectedHosts)
            {
                // Vulnerability is a reference type, since it is the target of an as-cast above.
                // The objects here are therefore the same instances held in host.Vulnerabilities,
                // and the change below affects them wherever they appear, not only in the new
                // list.
                foreach (Vulnerability vuln in host.Vulnerabilities)
                {
                    // Reset before publishing, so the per-host list starts with nothing marked
                    // regardless of what was marked during an earlier selection.
                    vuln.IsSelected = false;
                    // There is no de-duplication. If the same Vulnerability object sits under two
                    // selected hosts, it is added twice.
                    selectedhostsvulnerabilities.Add(vuln);
                }
            }

            // Published last, after SelectedHosts, so by the time this property changes, the host
            // list it was built from is already in place.
            vulnviewmodel.SelectedHostsVulnerabilities = selectedhostsvulnerabilities;
        }

        /// <summary>
        /// Opens the edit command when the grid is double-clicked. It only checks that the grid has
        /// a selected row, then runs the view model's EditVulnerabilityCommand. Nothing from this
        /// handler is passed to the command, so the command decides which vulnerability to edit.
        /// </summary>
        private void vulnerabilityDatagrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            VulnerabilityPageViewModel vulnviewmodel = (VulnerabilityPageViewModel)DataContext;
            DataGrid selectedvuln = sender as DataGrid;
            // SelectedItem is used only as a presence check. Its value goes no further.
            object item = selectedvuln.SelectedItem;

            // MouseDoubleClick fires for a double-click anywhere on the grid, and this check looks
            // at the selection, not at where the click landed. A double-click on a header or an
            // empty area still runs the command if a row is already selected, and nothing happens
            // when no row is selected.
            if (item != null)
            {
                // The parameter is null, so the command has to find its target through the view
                // model's own state rather than through this argument.
                vulnviewmodel.EditVulnerabilityCommand.Execute(null);
            }

        }

        /// <summary>
        /// Switches the vulnerability grid between column layouts, one per combo box entry. The
        /// chosen text is lowercased and compared with each literal in turn. The matching branch
        /// sets Visibility to Visible or Hidden on the same sixty-seven dgtc columns, in the same
        /// order. Because each branch sets every column, the result depends only on the current
        /// choice, never on the previous one. A new column therefore has to be added to all eight
        /// branches, or it keeps whatever visibility the last layout gave it.
        /// </summary>
        private void cbOptimizeColumnsForTool_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ToString().ToLower() is evaluated again in every condition, and each comparison is
            // against a lowercase literal, so the "ALL" entry matches "all". This branch belongs
            // to the entry that loadOptimizeColumnsForToolComboBox selects by default.
            if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "all")
            {
                // All sixty-seven columns are made Visible, so choosing this entry restores the
                // full grid after any narrower layout.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Visible;
                dgtcDescription.Visibility = System.Windows.Visibility.Visible;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcPort.Visibility = System.Windows.Visibility.Visible;
                dgtcProtocol.Visibility = System.Windows.Visibility.Visible;
                dgtcServiceName.Visibility = System.Windows.Visibility.Visible;
                // The columns from dgtcInTheNews through dgtcOsvdb are all shown together only
                // here and in the "nessus" branch. dgtcCpe, dgtcVprScore, dgtcRiskFactor,
                // dgtcStigSeverity and dgtcOsvdb are Hidden in every other layout.
                dgtcInTheNews.Visibility = System.Windows.Visibility.Visible;
                dgtcCpe.Visibility = System.Windows.Visibility.Visible;
                dgtcCve.Visibility = System.Windows.Visibility.Visible;
                dgtcVprScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Visible;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Visible;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcBid.Visibility = System.Windows.Visibility.Visible;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Visible;
                // All eight plugin columns, from dgtcPluginName to dgtcPluginModificationDate, are
                // Visible only here and in "nessus". dgtcPluginVersion and the two plugin dates
                // are Hidden in every other layout.
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginType.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Visible;
                // dgtcLocation through dgtcVulnerabilityClassifications form a thirteen-column
                // block. Apart from this branch, only the "burp" layout shows it.
                dgtcLocation.Visibility = System.Windows.Visibility.Visible;
                dgtcPath.Visibility = System.Windows.Visibility.Visible;
                dgtcResponse.Visibility = System.Windows.Visibility.Visible;
                dgtcRequest.Visibility = System.Windows.Visibility.Visible;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Visible;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Visible;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Visible;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Visible;
                dgtcConfidence.Visibility = System.Windows.Visibility.Visible;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcType.Visibility = System.Windows.Visibility.Visible;
                dgtcName.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Visible;
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Visible;
                // The exploit columns from dgtcExploitAvailable to dgtcCanvasPackage appear in
                // full only here and in "nessus". The "nexpose" layout keeps just
                // dgtcExploitAvailable and dgtcExploitabilityEase.
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Visible;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Visible;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Visible;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Visible;
                // dgtcVulnerabilityFixed, dgtcVulnerabilityFixedDate, dgtcMergeHistory and
                // dgtcTool are Visible in all eight layouts, along with dgtcHostName, dgtcSeverity
                // and dgtcSeverityNumber. No tool layout removes these seven.
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                // All seven compliance columns show here and in "nessus". The other layouts show
                // at most two of them.
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Visible;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Visible;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "burp")
            {
                // Layout for "burp", with twenty-four columns Visible and forty-three Hidden. It
                // drops port, protocol, service name, CVE and every CVSS column. It keeps the
                // request, response, issue and remediation block, which no other single-tool
                // layout shows.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                // dgtcSynopsis and dgtcDescription are Hidden while dgtcSolution stays Visible.
                // The "mbsa" layout also hides dgtcDescription but keeps dgtcSynopsis.
                dgtcSynopsis.Visibility = System.Windows.Visibility.Hidden;
                dgtcDescription.Visibility = System.Windows.Visibility.Hidden;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcPort.Visibility = System.Windows.Visibility.Hidden;
                dgtcProtocol.Visibility = System.Windows.Visibility.Hidden;
                dgtcServiceName.Visibility = System.Windows.Visibility.Hidden;
                dgtcInTheNews.Visibility = System.Windows.Visibility.Hidden;
                dgtcCpe.Visibility = System.Windows.Visibility.Hidden;
                dgtcCve.Visibility = System.Windows.Visibility.Hidden;
                dgtcVprScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Hidden;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Hidden;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Hidden;
                dgtcBid.Visibility = System.Windows.Visibility.Hidden;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Hidden;
                // Of the plugin columns, only dgtcPluginName and dgtcPluginId stay Visible. The
                // "ncats" layout keeps the same pair.
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginType.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Hidden;
                // This run of thirteen Visible columns, dgtcLocation to
                // dgtcVulnerabilityClassifications, is what sets this layout apart. Every other
                // single-tool branch sets the same run to Hidden.
                dgtcLocation.Visibility = System.Windows.Visibility.Visible;
                dgtcPath.Visibility = System.Windows.Visibility.Visible;
                dgtcResponse.Visibility = System.Windows.Visibility.Visible;
                dgtcRequest.Visibility = System.Windows.Visibility.Visible;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Visible;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Visible;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Visible;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Visible;
                dgtcConfidence.Visibility = System.Windows.Visibility.Visible;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcType.Visibility = System.Windows.Visibility.Visible;
                dgtcName.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Visible;
                // The publication dates, every exploit column and dgtcSeeAlso are Hidden in this
                // layout.
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Hidden;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Hidden;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Hidden;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Hidden;
                // dgtcCompliancePolicyValue is the one compliance column left Visible, while the
                // other six are Hidden. Among single-tool layouts, only "nessus" also shows it.
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Visible;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "mbsa")
            {
                // Layout for "mbsa", with thirteen Visible columns, the narrowest along with
                // "nmap". Besides the seven columns common to every layout, it keeps dgtcSynopsis,
                // dgtcSolution and four plugin columns: name, output, id and family.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Visible;
                dgtcDescription.Visibility = System.Windows.Visibility.Hidden;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                // No network or scoring column is shown here. Port, protocol, service name, CVE
                // and all CVSS columns are Hidden.
                dgtcPort.Visibility = System.Windows.Visibility.Hidden;
                dgtcProtocol.Visibility = System.Windows.Visibility.Hidden;
                dgtcServiceName.Visibility = System.Windows.Visibility.Hidden;
                dgtcInTheNews.Visibility = System.Windows.Visibility.Hidden;
                dgtcCpe.Visibility = System.Windows.Visibility.Hidden;
                dgtcCve.Visibility = System.Windows.Visibility.Hidden;
                dgtcVprScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Hidden;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Hidden;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Hidden;
                dgtcBid.Visibility = System.Windows.Visibility.Hidden;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginType.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Hidden;
                // The request, response, issue and remediation block is Hidden, as in every layout
                // except "burp" and "all".
                dgtcLocation.Visibility = System.Windows.Visibility.Hidden;
                dgtcPath.Visibility = System.Windows.Visibility.Hidden;
                dgtcResponse.Visibility = System.Windows.Visibility.Hidden;
                dgtcRequest.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcConfidence.Visibility = System.Windows.Visibility.Hidden;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Hidden;
                dgtcType.Visibility = System.Windows.Visibility.Hidden;
                dgtcName.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Hidden;
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Hidden;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Hidden;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Hidden;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Hidden;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "ncats")
            {
                // Layout for "ncats", with fourteen Visible columns. Compared with "mbsa", it
                // shows dgtcDescription instead of dgtcSynopsis, drops plugin output and family,
                // and adds dgtcPort, dgtcCve and dgtcCvssBaseScore.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Hidden;
                dgtcDescription.Visibility = System.Windows.Visibility.Visible;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                // dgtcPort is shown here without dgtcProtocol or dgtcServiceName. Every other
                // layout that shows the port also shows the protocol.
                dgtcPort.Visibility = System.Windows.Visibility.Visible;
                dgtcProtocol.Visibility = System.Windows.Visibility.Hidden;
                dgtcServiceName.Visibility = System.Windows.Visibility.Hidden;
                dgtcInTheNews.Visibility = System.Windows.Visibility.Hidden;
                dgtcCpe.Visibility = System.Windows.Visibility.Hidden;
                dgtcCve.Visibility = System.Windows.Visibility.Visible;
                dgtcVprScore.Visibility = System.Windows.Visibility.Hidden;
                // Only the base CVSS score is shown. The temporal score, the vector and all CVSS 3
                // columns stay Hidden.
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Hidden;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Hidden;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Hidden;
                dgtcBid.Visibility = System.Windows.Visibility.Hidden;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginType.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcLocation.Visibility = System.Windows.Visibility.Hidden;
                dgtcPath.Visibility = System.Windows.Visibility.Hidden;
                dgtcResponse.Visibility = System.Windows.Visibility.Hidden;
                dgtcRequest.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcConfidence.Visibility = System.Windows.Visibility.Hidden;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Hidden;
                dgtcType.Visibility = System.Windows.Visibility.Hidden;
                dgtcName.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Hidden;
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Hidden;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Hidden;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Hidden;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Hidden;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "nessus")
            {
                // Layout for "nessus", the widest single-tool layout, with fifty-four Visible
                // columns. It hides only the thirteen-column block from dgtcLocation to
                // dgtcVulnerabilityClassifications and otherwise matches "all".
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Visible;
                dgtcDescription.Visibility = System.Windows.Visibility.Visible;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcPort.Visibility = System.Windows.Visibility.Visible;
                dgtcProtocol.Visibility = System.Windows.Visibility.Visible;
                dgtcServiceName.Visibility = System.Windows.Visibility.Visible;
                // dgtcInTheNews, dgtcCpe, dgtcVprScore, dgtcRiskFactor, dgtcStigSeverity and
                // dgtcOsvdb are Visible in no other single-tool layout.
                dgtcInTheNews.Visibility = System.Windows.Visibility.Visible;
                dgtcCpe.Visibility = System.Windows.Visibility.Visible;
                dgtcCve.Visibility = System.Windows.Visibility.Visible;
                dgtcVprScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Visible;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Visible;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcBid.Visibility = System.Windows.Visibility.Visible;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Visible;
                // All eight plugin columns, including version and both plugin dates, are Visible.
                // Among single-tool layouts, this is the only one that shows version and the
                // dates.
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginType.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Visible;
                // The request, response, issue and remediation block is the only group this layout
                // hides.
                dgtcLocation.Visibility = System.Windows.Visibility.Hidden;
                dgtcPath.Visibility = System.Windows.Visibility.Hidden;
                dgtcResponse.Visibility = System.Windows.Visibility.Hidden;
                dgtcRequest.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcConfidence.Visibility = System.Windows.Visibility.Hidden;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Hidden;
                dgtcType.Visibility = System.Windows.Visibility.Hidden;
                dgtcName.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Hidden;
                // Both publication dates and the complete exploit set are Visible, including
                // dgtcExploitedByNessus and the framework and package columns.
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Visible;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Visible;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Visible;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                // All seven compliance columns are Visible, as in "all".
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Visible;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Visible;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "nexpose")
            {
                // Layout for "nexpose", with thirty-one Visible columns. It keeps the network
                // columns, dgtcCve, dgtcBid and the full CVSS and CVSS 3 sets, but only part of
                // the plugin, exploit and compliance groups.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Visible;
                dgtcDescription.Visibility = System.Windows.Visibility.Visible;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcPort.Visibility = System.Windows.Visibility.Visible;
                dgtcProtocol.Visibility = System.Windows.Visibility.Visible;
                dgtcServiceName.Visibility = System.Windows.Visibility.Visible;
                dgtcInTheNews.Visibility = System.Windows.Visibility.Hidden;
                dgtcCpe.Visibility = System.Windows.Visibility.Hidden;
                dgtcCve.Visibility = System.Windows.Visibility.Visible;
                dgtcVprScore.Visibility = System.Windows.Visibility.Hidden;
                // All six CVSS columns, base, temporal and vector for both versions, are Visible.
                // Among single-tool layouts, only "nessus" also shows the CVSS 3 ones.
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Visible;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Hidden;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Hidden;
                dgtcBid.Visibility = System.Windows.Visibility.Visible;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Hidden;
                // Plugin type is shown while plugin output and version are Hidden. The "openvas"
                // layout does the reverse for output and type, showing output and hiding type.
                dgtcPluginType.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcLocation.Visibility = System.Windows.Visibility.Hidden;
                dgtcPath.Visibility = System.Windows.Visibility.Hidden;
                dgtcResponse.Visibility = System.Windows.Visibility.Hidden;
                dgtcRequest.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcConfidence.Visibility = System.Windows.Visibility.Hidden;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Hidden;
                dgtcType.Visibility = System.Windows.Visibility.Hidden;
                dgtcName.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Hidden;
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                // dgtcVulnerabilityPublicationDate is shown without dgtcPatchPublicationDate. Of
                // the exploit columns, only dgtcExploitAvailable and dgtcExploitabilityEase stay
                // Visible.
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Hidden;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Visible;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Hidden;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Hidden;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Hidden;
                // dgtcComplianceResult and dgtcComplianceCheckName are the two compliance columns
                // this layout keeps.
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Visible;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "nmap")
            {
                // Layout for "nmap", with thirteen Visible columns. Besides the seven shared
                // columns, it shows host service details (port, protocol and service name) plus
                // dgtcSynopsis, dgtcDescription and dgtcPluginOutput.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Visible;
                dgtcDescription.Visibility = System.Windows.Visibility.Visible;
                // This is the only layout that hides dgtcSolution.
                dgtcSolution.Visibility = System.Windows.Visibility.Hidden;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcPort.Visibility = System.Windows.Visibility.Visible;
                dgtcProtocol.Visibility = System.Windows.Visibility.Visible;
                dgtcServiceName.Visibility = System.Windows.Visibility.Visible;
                dgtcInTheNews.Visibility = System.Windows.Visibility.Hidden;
                dgtcCpe.Visibility = System.Windows.Visibility.Hidden;
                dgtcCve.Visibility = System.Windows.Visibility.Hidden;
                dgtcVprScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Hidden;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Hidden;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Hidden;
                dgtcBid.Visibility = System.Windows.Visibility.Hidden;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Hidden;
                // This is also the only layout that hides dgtcPluginName and dgtcPluginId, leaving
                // dgtcPluginOutput as its single plugin column.
                dgtcPluginName.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginType.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginId.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Hidden;
                // From dgtcLocation onward, everything is Hidden except dgtcVulnerabilityFixed,
                // dgtcVulnerabilityFixedDate, dgtcMergeHistory and dgtcTool.
                dgtcLocation.Visibility = System.Windows.Visibility.Hidden;
                dgtcPath.Visibility = System.Windows.Visibility.Hidden;
                dgtcResponse.Visibility = System.Windows.Visibility.Hidden;
                dgtcRequest.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcConfidence.Visibility = System.Windows.Visibility.Hidden;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Hidden;
                dgtcType.Visibility = System.Windows.Visibility.Hidden;
                dgtcName.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Hidden;
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Hidden;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Hidden;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Hidden;
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Hidden;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else if (cbOptimizeColumnsForTool.SelectedValue.ToString().ToLower() == "openvas")
            {
                // Layout for "openvas", with twenty-one Visible columns. It covers synopsis,
                // description and solution, port and protocol, dgtcCve, dgtcCvssBaseScore with
                // dgtcCvssVector, dgtcBid, four plugin columns and dgtcSeeAlso.
                dgtcHostName.Visibility = System.Windows.Visibility.Visible;
                dgtcSynopsis.Visibility = System.Windows.Visibility.Visible;
                dgtcDescription.Visibility = System.Windows.Visibility.Visible;
                dgtcSolution.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverity.Visibility = System.Windows.Visibility.Visible;
                dgtcSeverityNumber.Visibility = System.Windows.Visibility.Visible;
                dgtcPort.Visibility = System.Windows.Visibility.Visible;
                dgtcProtocol.Visibility = System.Windows.Visibility.Visible;
                // dgtcServiceName is Hidden here even though port and protocol are shown.
                dgtcServiceName.Visibility = System.Windows.Visibility.Hidden;
                dgtcInTheNews.Visibility = System.Windows.Visibility.Hidden;
                dgtcCpe.Visibility = System.Windows.Visibility.Hidden;
                dgtcCve.Visibility = System.Windows.Visibility.Visible;
                dgtcVprScore.Visibility = System.Windows.Visibility.Hidden;
                // The base CVSS score and vector are Visible, while the temporal score and all
                // CVSS 3 columns are Hidden.
                dgtcCvssBaseScore.Visibility = System.Windows.Visibility.Visible;
                dgtcCvssTemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvssVector.Visibility = System.Windows.Visibility.Visible;
                dgtcCvss3BaseScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3TemporalScore.Visibility = System.Windows.Visibility.Hidden;
                dgtcCvss3Vector.Visibility = System.Windows.Visibility.Hidden;
                dgtcRiskFactor.Visibility = System.Windows.Visibility.Hidden;
                dgtcStigSeverity.Visibility = System.Windows.Visibility.Hidden;
                dgtcBid.Visibility = System.Windows.Visibility.Visible;
                dgtcOsvdb.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginName.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginOutput.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginType.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginVersion.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginId.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginFamily.Visibility = System.Windows.Visibility.Visible;
                dgtcPluginPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcPluginModificationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcLocation.Visibility = System.Windows.Visibility.Hidden;
                dgtcPath.Visibility = System.Windows.Visibility.Hidden;
                dgtcResponse.Visibility = System.Windows.Visibility.Hidden;
                dgtcRequest.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcIssueDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationBackground.Visibility = System.Windows.Visibility.Hidden;
                dgtcRemediationDetail.Visibility = System.Windows.Visibility.Hidden;
                dgtcConfidence.Visibility = System.Windows.Visibility.Hidden;
                dgtcSerialNumber.Visibility = System.Windows.Visibility.Hidden;
                dgtcType.Visibility = System.Windows.Visibility.Hidden;
                dgtcName.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityClassifications.Visibility = System.Windows.Visibility.Hidden;
                dgtcPatchPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcVulnerabilityPublicationDate.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitAvailable.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByNessus.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitedByMalware.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCore.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkMetasploit.Visibility = System.Windows.Visibility.Hidden;
                dgtcMetasploitName.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitabilityEase.Visibility = System.Windows.Visibility.Hidden;
                dgtcExploitFrameworkCanvas.Visibility = System.Windows.Visibility.Hidden;
                dgtcCanvasPackage.Visibility = System.Windows.Visibility.Hidden;
                // dgtcSeeAlso is the only Visible column from dgtcPluginPublicationDate down to
                // dgtcVulnerabilityFixed in this layout.
                dgtcSeeAlso.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixed.Visibility = System.Windows.Visibility.Visible;
                dgtcVulnerabilityFixedDate.Visibility = System.Windows.Visibility.Visible;
                dgtcComplianceInfo.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceResult.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceActualValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckId.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceAuditFile.Visibility = System.Windows.Visibility.Hidden;
                dgtcComplianceCheckName.Visibility = System.Windows.Visibility.Hidden;
                dgtcCompliancePolicyValue.Visibility = System.Windows.Visibility.Hidden;
                dgtcMergeHistory.Visibility = System.Windows.Visibility.Visible;
                dgtcTool.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Reached when the lowercased selection matches none of the literals above, such
                // as a combo box entry with no branch here. No Visibility is changed, so the grid
                // keeps its previous layout, and the only effect is an error entry written through
                // Log.log.
                Log.log.Error("Error, trying to optimize vulnerability page columns for a tool that does not exist.");
            }
        }
    }
}
