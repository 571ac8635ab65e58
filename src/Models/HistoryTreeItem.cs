using System.Collections.ObjectModel;

namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// A node of the history tree: a profile with its saved reports as children, or one report.
    /// </summary>
    public class HistoryTreeItem
    {
        public string Name { get; set; } = string.Empty;
        public int ProfileId { get; set; }
        public int ReportId { get; set; }
        public ObservableCollection<HistoryTreeItem> Children { get; } = [];
    }
}
