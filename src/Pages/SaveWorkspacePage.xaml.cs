using System.Windows.Controls;

namespace DrateZa.Pages
{
    /// <summary>
    /// Interaction logic for SaveWorkspacePage.xaml
    /// </summary>
    public partial class SaveWorkspacePage : Page
    {
        public SaveWorkspacePage()
        {
            InitializeComponent();
        }
    }
}
