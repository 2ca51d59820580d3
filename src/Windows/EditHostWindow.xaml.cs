/*
 * Code-behind that fills its view model's hosts once the window content renders; Apply runs the
 * view model's save command, then closes.
 */
using System.Windows;

namespace DrateZa.Windows
{
    /// <summary>
    /// Interaction logic for EditHostWindow.xaml
    /// </summary>
    public partial class EditHostWindow : Window
    {
        public EditHostWindow()
        {
            InitializeComponent();
        }

        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void Button_Click_Apply(object sender, RoutedEventArgs e)
        {
            // DataContext must already hold an EditHostViewModel, or this cast throws
            // InvalidCastException.
            var vm = (EditHostViewModel)DataContext;
            vm.SaveResultsCommand.Execute(null);
            Close();
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            var vm = (EditHostViewModel)DataContext;
            // ContentRendered fires after layout, so loading starts with the window visible.
            vm.PopulateHosts();
        }
    }
}
