/*
 * Event data for opening a tab; the WPF import exists only for the MenuText TextBlock.
 */
using System.Windows.Controls;

namespace ADPermissionsReporter.ViewModels
{
    public class NewTabEventArgs : EventArgs
    {
        public int ViewModelId { get; set; }

        public string? TabName { get; set; }

        public ButtonTypes ButtonType { get; set; }

        public TextBlock? MenuText { get; set; }
    }
}
