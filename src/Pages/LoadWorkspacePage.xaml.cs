using System.Windows;
using System.Windows.Controls;

namespace DrateZa.Pages
{
    /// <summary>
    /// Interaction logic for LoadWorkspacePage.xaml
    /// </summary>
    public partial class LoadWorkspacePage : Page
    {
        public LoadWorkspacePage()
        {
            InitializeComponent();
        }
    }
}
