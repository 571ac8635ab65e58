/*
 * Code-behind for the home view; it only loads the view's XAML content.
 */
using System.Windows.Controls;

namespace ADPermissionsReporter.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
