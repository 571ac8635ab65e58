// Stand-in for Syncfusion's SfLinearProgressBar: the stock WPF ProgressBar.
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.ProgressBar
{
    public class SfLinearProgressBar : System.Windows.Controls.ProgressBar
    {
    }
}
