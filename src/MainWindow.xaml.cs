/*
 * Shell window around the page frame. It casts the DataContext assigned by its XAML to the main
 * view model and shows or collapses the update notice. When a sidebar radio button is checked it
 * loads a new page bound to the matching child view model. It mirrors the list's selected items
 * into Vulnerability.IsSelected. Closing asks for confirmation, and the exit menu shares the
 * menuExitClicked flag with the Closing handler so the question is asked only once.
 */
using DrateZa;
using DrateZa.Pages;
using DrateZa.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DrateZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Obtained by casting DataContext, so the XAML must set a MainWindowViewModel before the
        /// constructor reads it.
        /// </summary>
        MainWindowViewModel viewModel;
        /// <summary>
        /// True only while the exit menu's own Close call runs, so Window_Closing does not ask a
        /// second time.
        /// </summary>
        bool menuExitClicked = false;

        public MainWindow()
        {
            InitializeComponent();

            viewModel = (MainWindowViewModel)DataContext;
            // Checking the dashboard entry here gives the sidebar a selected item from the start.
            rbSidebarDashboard.IsChecked = true;

            if (viewModel.IsUpdateAvailable)
            {
                piUpdateAvailableIcon.Foreground = System.Windows.Media.Brushes.Orange;
                piUpdateAvailableIcon.ToolTip = "There is an update available for your version. Visit https://www.product-updates.example to download the update.";
                txtUpdatesAvailable.Foreground = System.Windows.Media.Brushes.Orange;
                txtUpdatesAvailable.ToolTip = "There is an update available for your version. Visit https://www.product-updates.example to download the update.";
            }
            else
            {
                piUpdateAvailableIcon.Visibility = System.Windows.Visibility.Collapsed;
                txtUpdatesAvailable.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Close raises Closing synchronously, and doYouWantToQuit sees the flag and returns true.
        /// The flag is cleared afterwards so a later title-bar close asks again.
        /// </summary>
        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            if (doYouWantToQuit())
            {
                this.menuExitClicked = true;
                this.Close();
            }
            this.menuExitClicked = false;
        }

        /// <summary>
        /// Cancelling the event keeps the window open when the user answers No.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
           if(!doYouWantToQuit())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Skips the dialog when the exit menu has already confirmed; otherwise only a Yes answer
        /// allows quitting.
        /// </summary>
        private bool doYouWantToQuit()
        {
            if(this.menuExitClicked)
            {
                return true;
            }

            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(
                "Are you sure you want to quit? All unsaved work will be lost.",
                "Are you sure you want to quit?",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears IsSelected on every vulnerability of the selected hosts, then sets it again only
        /// for the rows currently selected in the ListView that raised the event.
        /// </summary>
        private void SelectedVulnerabilities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var item in viewModel.SelectedHostsVulnerabilities)
            {
                item.IsSelected = false;
            }

            var vulnerabilityList = sender as ListView;

            if (vulnerabilityList.SelectedItem != null)
            {
                foreach (var item in vulnerabilityList.SelectedItems)
                {
                    Vulnerability v = item as Vulnerability;
                    v.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Shows the chosen sidebar entry's page in the frame, with its view model from the main
        /// view model. Dashboard has no page of its own and shows the import page, where work
        /// starts.
        /// </summary>
        private void Sidebar_Checked(object sender, RoutedEventArgs e)
        {
            Page page;
            if (sender == rbSidebarVulnerabilities)
            {
                // A new page has no selection, so the view model's selection starts empty too.
                viewModel.VulnerabilityPageViewModel.SelectedHosts = new System.Collections.ObjectModel.ObservableCollection<Host>();
                viewModel.VulnerabilityPageViewModel.SelectedHostsVulnerabilities = new System.Collections.ObjectModel.ObservableCollection<Vulnerability>();
                viewModel.VulnerabilityPageViewModel.SelectedVulnerabilities = new System.Collections.ObjectModel.ObservableCollection<Vulnerability>();
                page = new VulnerabilitiesAllPage { DataContext = viewModel.VulnerabilityPageViewModel };
            }
            else if (sender == rbSidebarFilter)
            {
                page = new FilterPage { DataContext = viewModel.FilterPageViewModel };
            }
            else if (sender == rbSidebarReport)
            {
                page = new ReportWordPage { DataContext = viewModel.ReportWordPageViewModel };
            }
            else if (sender == rbSidebarSaveWorkspace)
            {
                page = new SaveWorkspacePage { DataContext = viewModel.SaveWorkspacePageViewModel };
            }
            else if (sender == rbSidebarLoadWorkspace)
            {
                page = new LoadWorkspacePage { DataContext = viewModel.LoadWorkspacePageViewModel };
            }
            else
            {
                page = new ImportFromToolPage { DataContext = viewModel.ImportFromToolPageViewModel };
            }
            // A new page instance is created on each check, so page state is not kept between
            // visits, while the view models from the main view model are.
            frmContent.Navigate(page);
        }

        /// <summary>
        /// Modal demo loader owned by this window; its view model is handed the workspace's Hosts
        /// collection.
        /// </summary>
        private void MenuItem_Click_LoadDemo(object sender, RoutedEventArgs e)
        {
            LoadDemoWindow loadDemoWindow = new LoadDemoWindow { Owner = this, DataContext = new LoadDemoViewModel { Hosts = viewModel.Workspace.Hosts } };
            loadDemoWindow.ShowDialog();
        }

        private void TxtUpdatesAvailable_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
