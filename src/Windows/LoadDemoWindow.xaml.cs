/*
 * Dialog code-behind: the confirm handler runs the view model's demo-loading command, and the
 * other handler only closes the window.
 */
using System.Windows;
using Newtonsoft.Json;
using log4net;
using log4net.Config;

namespace DrateZa.Windows
{
    /// <summary>
    /// LoadDemoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoadDemoWindow : Window
    {
        public LoadDemoWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Requires DataContext to be a LoadDemoViewModel; the window stays open afterwards.
        /// </summary>
        private void Button_Yes_Click(object sender, RoutedEventArgs e)
        {
            ((LoadDemoViewModel)this.DataContext).LoadNessusDemoResultsCommand.Execute(null);
        }
    }
}
