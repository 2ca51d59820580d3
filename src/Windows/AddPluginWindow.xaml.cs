using DrateZa.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace DrateZa.Windows
{
    /// <summary>
    /// Interaction logic for AddPluginWindow.xaml
    /// </summary>
    public partial class AddPluginWindow : Window
    {
        public AddPluginWindow()
        {
            InitializeComponent();
            this.avalonTextEditor.IsReadOnly = false;
            this.cmbReturnType.IsReadOnly = false;
            this.cmbReturnType.IsEnabled = true;
            this.avalonTextEditor.SyntaxHighlighting = ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance.GetDefinition("C#");
            this.avalonTextEditor.ShowLineNumbers = true;
            foreach (ReturnType item in Enum.GetValues(typeof(ReturnType)).Cast<ReturnType>().ToList())
            {
                this.cmbReturnType.Items.Add(item);
            }
        }

        private void Button_Exit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            AddPluginViewModel vm = (AddPluginViewModel)this.DataContext;
            // Only Save trims the text; Run uses it untrimmed.
            vm.SelectedPlugin.Code = this.avalonTextEditor.Document.Text.Trim();
            vm.SavePlugin();
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Click_Run(object sender, RoutedEventArgs e)
        {
            AddPluginViewModel vm = (AddPluginViewModel)this.DataContext;
            // The editor is not bound to Code, so its text is copied in before running or the
            // previous code would be parsed.
            vm.SelectedPlugin.Code = this.avalonTextEditor.Document.Text;
            vm.RunScriptCommand.Execute(null);
        }

        private void cmbReturnType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AddPluginViewModel vm = (AddPluginViewModel)this.DataContext;
            // The code is copied before ReturnType changes, so edits made in the editor are kept
            // with the new type, and the code rewritten for it is shown.
            vm.SelectedPlugin.Code = this.avalonTextEditor.Text;
            vm.ChangeReturnType((ReturnType)this.cmbReturnType.SelectedItem);
            this.avalonTextEditor.Text = vm.SelectedPlugin.Code;
        }

        private void myAddPluginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AddPluginViewModel vm = (AddPluginViewModel)this.DataContext;
            this.avalonTextEditor.Text = vm.SelectedPlugin.Code;
            // Items hold boxed ReturnType values, so IndexOf matches by value. Setting
            // SelectedIndex here raises SelectionChanged, which copies the editor text, the
            // plugin's code put there above, into Code.
            int selectedIndex = this.cmbReturnType.Items.IndexOf(vm.SelectedPlugin.ReturnType);
            this.cmbReturnType.SelectedIndex = selectedIndex;
        }
    }
}
