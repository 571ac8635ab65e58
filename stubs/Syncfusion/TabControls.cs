// Stand-in for Syncfusion's TabControlExt and TabItemExt: the stock WPF TabControl and TabItem.
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls
{
    public class TabControlExt : TabControl
    {
    }

    public class TabItemExt : TabItem
    {
    }
}
