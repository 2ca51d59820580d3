/*
 * Lets the user choose a destination in a Windows Forms save dialog and passes that path to the
 * main window view model, which does the saving. Each attempt's outcome is reported through
 * Status, and both properties raise change notifications for bound views.
 */
using System.Windows.Input;
using DrateZa.ViewModel;
namespace DrateZa.Pages
{
    public class SaveWorkspacePageViewModel : ObservableObject
    {
        private string _status = "Waiting for user input";
        private string _fileName = string.Empty;

        /// <summary>
        /// Must be set before the command runs, since it is used unchecked once a file is chosen.
        /// </summary>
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
            get { return _fileName;}
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        public ICommand SaveWorkspaceCommand => new RelayCommand(() =>
        {
            var sfdSaveFileDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "MeldeVex Workspace|*.nsav", Title = "Save Workspace...", DefaultExt = ".nsav", AddExtension = true
            };

            // The configured folder is used only when the custom-path setting is on; otherwise the
            // dialog keeps its default starting folder.
            if (Properties.Settings.Default.LoadSaveWorkspaceCustomPath)
            {
                sfdSaveFileDialog.InitialDirectory = Properties.Settings.Default.LoadSaveWorkspacePath;
            }

            if (sfdSaveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Set before saving, so FileName shows the chosen path even when the save fails.
                FileName = sfdSaveFileDialog.FileName;

                if (MainWindowViewModel.SaveWorkspace(FileName, out string error))
                {
                    Status = "Workspace saved";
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
