using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrateZa.Pages
{
    /// <summary>
    /// Interaction logic for ImportFromToolPage.xaml
    /// </summary>
    public partial class ImportFromToolPage : Page
    {
        public ImportFromToolPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The chosen files replace the list to import, and each is shown with its size.
        /// </summary>
        private void Button_Click_ChooseFiles(object sender, RoutedEventArgs e)
        {
            ImportFromToolPageViewModel vm = (ImportFromToolPageViewModel)DataContext;
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog { Multiselect = true, Title = "Choose files to import" };
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                vm.FilesToImport = openFileDialog.FileNames.ToList();
                vm.SetFilepathsAndFileSizesCommand.Execute(null);
            }
        }
    }
}
