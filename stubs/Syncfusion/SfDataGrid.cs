// Stand-in for Syncfusion's SfDataGrid: the stock WPF DataGrid, with the QueryRowHeight event and
// GridColumnSizer.GetAutoRowHeight that the report's error log uses to size its rows.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Grid
{
    /// <summary>
    /// Empty in this stub, and GetAutoRowHeight ignores the argument, whereas Syncfusion's
    /// GridRowSizingOptions carries settings such as columns to leave out of the row measurement.
    /// </summary>
    public class GridRowSizingOptions
    {
    }

    public class QueryRowHeightEventArgs : EventArgs
    {
        public QueryRowHeightEventArgs(int rowIndex, double height)
        {
            RowIndex = rowIndex;
            Height = height;
        }

        public int RowIndex { get; }
        public double Height { get; set; }
        public bool Handled { get; set; }
    }

    public delegate void QueryRowHeightEventHandler(object sender, QueryRowHeightEventArgs e);

    public class GridColumnSizer
    {
        private readonly SfDataGrid _grid;

        internal GridColumnSizer(SfDataGrid grid)
        {
            _grid = grid;
        }

        /// <summary>
        /// Measures the row at rowIndex with unlimited height; false when the row has no container.
        /// </summary>
        public bool GetAutoRowHeight(int rowIndex, GridRowSizingOptions options, out double height)
        {
            height = 0;
            if (_grid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is not DataGridRow row)
                return false;
            row.Measure(new Size(_grid.ActualWidth > 0 ? _grid.ActualWidth : double.PositiveInfinity, double.PositiveInfinity));
            height = row.DesiredSize.Height;
            return height > 0;
        }
    }

    public class SfDataGrid : DataGrid
    {
        public SfDataGrid()
        {
            GridColumnSizer = new GridColumnSizer(this);
            IsReadOnly = true;
        }

        public GridColumnSizer GridColumnSizer { get; }

        public event QueryRowHeightEventHandler? QueryRowHeight;

        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            base.OnLoadingRow(e);
            var args = new QueryRowHeightEventArgs(e.Row.GetIndex(), RowHeight);
            e.Row.Dispatcher.BeginInvoke(() =>
            {
                QueryRowHeight?.Invoke(this, args);
                if (args.Handled)
                    e.Row.Height = args.Height;
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
