using System.Windows.Controls;

namespace ADPermissionsReporter.Views
{
    public partial class ProfileView : UserControl
    {
        public ProfileView()
        {
            InitializeComponent();
        }
    }
}
