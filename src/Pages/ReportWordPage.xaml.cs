using System.Windows.Controls;

namespace DrateZa.Pages
{
    /// <summary>
    /// Interaction logic for ReportWordPage.xaml
    /// </summary>
    public partial class ReportWordPage : Page
    {
        public ReportWordPage()
        {
            InitializeComponent();
        }
    }
}
