using ADPermissionsReporter.Models;
using ADPermissionsReporter.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ADPermissionsReporter.Views
{
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// TreeView.SelectedItem cannot be bound, so the selection is handed to the view model.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is HistoryViewModel vm)
            {
                vm.SelectedItem = e.NewValue as HistoryTreeItem;
            }
        }
    }
}
