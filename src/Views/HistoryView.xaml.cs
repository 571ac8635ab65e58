using System.Windows.Controls;

namespace ADPermissionsReporter.Views
{
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
