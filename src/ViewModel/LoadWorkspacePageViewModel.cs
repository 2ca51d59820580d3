/*
 * Lets the user pick a workspace file and reports in Status whether MainWindowViewModel loaded it.
 * MainWindowViewModel must be set before the command runs, because the command calls it directly.
 */
using System.Windows.Input;

namespace DrateZa.ViewModel
{
    /// <summary>
    /// The load-workspace page: picks a .nsav file and loads it into the main window's workspace.
    /// </summary>
    public class LoadWorkspacePageViewModel : ObservableObject
    {
        private string _status = "Waiting for user input";
        private string _fileName = string.Empty;

        public MainWindowViewModel MainWindowViewModel { get; set; }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        /// <summary>
        /// The expression body builds a new RelayCommand on each read of the property; it holds no
        /// state, so every copy behaves the same.
        /// </summary>
        public ICommand LoadWorkspaceCommand => new RelayCommand(() =>
        {
            var ofdOpenFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "MeldeVex Workspace|*.nsav", Title = "Load Workspace..."
            };

            // The dialog opens in the saved folder only when the custom-path setting is on;
            // otherwise it uses its usual starting folder.
            if (Properties.Settings.Default.LoadSaveWorkspaceCustomPath)
            {
                ofdOpenFileDialog.InitialDirectory = Properties.Settings.Default.LoadSaveWorkspacePath;
            }

            if (ofdOpenFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // FileName is set before loading, so the chosen path still shows when the load
                // fails and Status carries the error.
                FileName = ofdOpenFileDialog.FileName;
                if (MainWindowViewModel.LoadWorkspace(FileName, out string error))
                {
                    Status = "Workspace loaded";
                }
                else
                {
                    Status = "An error occurred: " + error;
                }
            }
            else
            {
                Status = "Aborted by user";
            }
        });
    }
}
