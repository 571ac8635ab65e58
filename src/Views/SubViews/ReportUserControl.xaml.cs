/*
 * Code-behind for the report view that keeps layout work out of ReportViewModel. While the control
 * is loaded, it listens to the view model's two splitter events and resizes the error-log row,
 * alongside the expander's own collapse and expand handlers. Tree selection is pushed into the
 * view model, and switching to the table or principal tab builds that view on its first visit. The
 * error grid sizes its rows to their content. The logger is optional, so every log call is
 * null-conditional.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ADPermissionsReporter.Views.SubViews;

/// <summary>
/// Interaction logic for ReportUserControl.xaml
/// </summary>
public partial class ReportUserControl : UserControl
{
   private readonly ILogger<ReportUserControl>? _logger;

   GridRowSizingOptions gridRowResizingOptions = new GridRowSizingOptions();
   /// <summary>
   /// Out target reused by every QueryRowHeight call; its value only matters within a single call.
   /// </summary>
   double autoHeight;

   public ReportUserControl()
   {
      InitializeComponent();
      Loaded += ReportUserControl_Loaded;
      Unloaded += ReportUserControl_Unloaded;

      // Get logger from service provider at runtime
      try
      {
         // A missing provider or an unregistered logger leaves _logger null instead of failing
         // construction.
         _logger = App.ServiceProvider?.GetService(typeof(ILogger<ReportUserControl>)) as ILogger<ReportUserControl>;
      }
      catch
      {
         // Logger injection failed, continue without logging
      }
   }

   /// <summary>
   /// The direct casts require DataContext to be a ReportViewModel by the time the control is
   /// loaded.
   /// </summary>
   private void ReportUserControl_Loaded(object sender, RoutedEventArgs e)
   {
      ((ReportViewModel)DataContext).OnCollapseErrorLogSplitter += ReportUserControl_OnCollapseErrorLogSplitter;
      ((ReportViewModel)DataContext).OnExpandErrorLogSplitter += ReportUserControl_OnExpandErrorLogSplitter;
   }

   // Loaded runs again each time the control is shown, so the handlers are released when it is
   // hidden.
   private void ReportUserControl_Unloaded(object sender, RoutedEventArgs e)
   {
      ((ReportViewModel)DataContext).OnCollapseErrorLogSplitter -= ReportUserControl_OnCollapseErrorLogSplitter;
      ((ReportViewModel)DataContext).OnExpandErrorLogSplitter -= ReportUserControl_OnExpandErrorLogSplitter;
   }

   private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
   {
      try
      {
         if (e.NewValue is ADObject selectedObject)
         {
            _logger?.LogDebug("Selected AD object: {DistinguishedName}", selectedObject.DistinguishedName);
            // Set the selected object in the view model, which will trigger PrincipalDetails generation
            if (DataContext is ReportViewModel vm)
            {
               // Only ADObject items are forwarded; selecting any other node type is ignored.
               vm.SelectedObject = selectedObject;
            }
         }
      }
      catch (Exception ex)
      {
         _logger?.LogError(ex, "Error handling TreeView item selection");
         (DataContext as ReportViewModel)?.ErrorsCollection.Add(new ErrorLog(ex));
         MessageBox.Show($"An error occurred while processing the selected item: {ex.Message}\n\nThe error has been logged.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
   }


   private void ErrorLogExpander_Collapsed(object sender, RoutedEventArgs e)
   {
      // Row heights used here: 30 leaves just the expander header visible, 200 shows the expanded
      // log, and 0 hides the area entirely.
      ErrorExpanderRow.Height = new(30);
   }

   private void ErrorLogExpander_Expanded(object sender, RoutedEventArgs e)
   {
      ErrorExpanderRow.Height = new(200);
   }

   private void ReportUserControl_OnExpandErrorLogSplitter(object? sender, EventArgs e)
   {
      // Only restores a hidden row to header height; if the log is already showing at 30 or 200,
      // the height is left as it is.
      if (ErrorExpanderRow.Height.Value == 0)
         ErrorExpanderRow.Height = new(30);
   }

   private void ReportUserControl_OnCollapseErrorLogSplitter(object? sender, EventArgs e)
   {
      ErrorLogExpander.IsExpanded = false;
      ErrorExpanderRow.Height = new(0);
   }

   private async void mainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      if (DataContext is null) return;
      // SelectionChanged bubbles up from inner selectors too, so only events that added a
      // TabItemExt are acted on.
      TabItemExt? selectedTab = e.AddedItems.OfType<TabItemExt>().FirstOrDefault();

      // Tabs are matched by their header text, and each view is generated only while its
      // collection is empty, so it is built on the first visit to the tab.
      if (selectedTab is not null && selectedTab.Header.ToString() == "Table View" && ((ReportViewModel)DataContext).TableViewItems.Count == 0)
         await ((ReportViewModel)DataContext).GenerateTableView();

      if (selectedTab is not null && (selectedTab.Header?.ToString() == "Principal View" && ((ReportViewModel)DataContext).PrincipalTree.Count == 0))
         await ((ReportViewModel)DataContext).GeneratePrincipalView();
   }

   private void SfDataGrid_QueryRowHeight(object sender, QueryRowHeightEventArgs e)
   {
      // Rows keep the grid's default height unless their content needs more than 24: a wrapped
      // message measuring 60 gets 60, while one measuring 20 is left alone.
      if (ErrorDataGrid.GridColumnSizer.GetAutoRowHeight(e.RowIndex, gridRowResizingOptions, out autoHeight) && autoHeight > 24)
      {
         e.Height = autoHeight;
         e.Handled = true;
      }
   }
}
