/*
 * Code-behind for the container picker that forwards the tree's load-on-demand requests to the
 * view model.
 */
using System.Windows;
using Syncfusion.Windows.Tools.Controls;

namespace ADPermissionsReporter.Dialogs
{
    public partial class SelectContainerDialogWindow : Window
    {
        public SelectContainerDialogWindow()
        {
            InitializeComponent();
        }

        private void TreeViewAdv_LoadOnDemand(object sender, LoadonDemandEventArgs args)
        {
            // LoadChildren works on the view model's SelectedLocation, so the expanded node is
            // selected first.
            args.TreeViewItem.IsSelected = true;
            (DataContext as SelectContainerDialogViewModel).LoadChildrenCommand.Execute(null);
        }
    }
}
