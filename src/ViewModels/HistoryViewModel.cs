/*
 * Shows saved reports as a two-level tree of profiles and their reports, and lets the user open or
 * delete them. LoadReportHistory rebuilds the tree from the SQLite context when the view model is
 * created and after each successful delete, so the tree always reflects the database rather than
 * being edited item by item. Delete commands first ask for a Yes/No confirmation, then run bulk
 * deletes through the internal Delete* methods. Opening a report is handed to the MainViewModel
 * resolved from the application's service provider. Every command catches its own exceptions, logs
 * them and reports the outcome through StatusMessage.
 */
using ADPermissionsReporter.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ADPermissionsReporter.ViewModels;

public partial class HistoryViewModel : ViewModelBaseWithId
{
   private readonly ILogger<HistoryViewModel> _logger;

   private readonly SQLiteDbContext _db;

   private readonly UserSettingsHelper _userSettings;

   public override int ViewModelId => _viewModelId;
   int _viewModelId = 3;

   /// <summary>
   /// Bound root collection of profile nodes; it is cleared and refilled in place rather than
   /// replaced, so the same instance stays bound.
   /// </summary>
   [ObservableProperty]
   ObservableCollection<HistoryTreeItem> reportHistoryTree = [];

   [ObservableProperty]
   HistoryTreeItem? selectedItem;

   [ObservableProperty]
   string deletedItemsCount = string.Empty;

   [ObservableProperty]
   string statusMessage = string.Empty;

   public HistoryViewModel(ILogger<HistoryViewModel> logger, SQLiteDbContext db, UserSettingsHelper userSettings)
   {
      _logger = logger;
      _db = db;
      _userSettings = userSettings;
      // Filling the tree here means the database is queried as soon as the view model is created;
      // failures are caught inside LoadReportHistory and only surface as a status message.
      LoadReportHistory();
   }

   [RelayCommand]
   private void LoadReport(HistoryTreeItem? historyItem)
   {
      if (historyItem is null || historyItem.ReportId <= 0) return;

      StatusMessage = $"Loading report {historyItem.ReportId}...";
      try
      {
         // Get the MainViewModel from DI
         var mainViewModel = App.ServiceProvider.GetRequiredService<MainViewModel>();
         mainViewModel.LoadReport(historyItem.ReportId);
         
         StatusMessage = $"Report loaded successfully.";
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, $"Failed to load report ID {historyItem.ReportId}");
         StatusMessage = $"Error loading report: {ex.Message}";
      }
   }

   [RelayCommand]
   private void DeleteReport(HistoryTreeItem? historyItem)
   {
      if (historyItem == null || historyItem.ReportId <= 0)
         return;

      var result = System.Windows.MessageBox.Show(
         $"Are you sure you want to delete report '{historyItem.Name}'?",
         "Confirm Delete",
         System.Windows.MessageBoxButton.YesNo,
         System.Windows.MessageBoxImage.Question);

      // Any answer other than Yes, including closing the box, leaves the database untouched.
      if (result == System.Windows.MessageBoxResult.Yes)
      {
         try
         {
            DeleteReportById(historyItem.ReportId);
            StatusMessage = $"Report deleted successfully.";
            RefreshData();
         }
         catch (Exception ex)
         {
            _logger.LogError(ex, $"Failed to delete report ID {historyItem.ReportId}");
            StatusMessage = $"Error deleting report: {ex.Message}";
         }
      }
   }

   [RelayCommand]
   private void DeleteAllProfileReports(HistoryTreeItem? historyItem)
   {
      // A report node also carries its profile's ProfileId, so running this on one deletes every
      // report of that profile, and the prompt then shows the node's timestamp as the name.
      if (historyItem == null || historyItem.ProfileId <= 0)
         return;

      int profileId = historyItem.ProfileId;
      string profileName = historyItem.Name;

      var result = System.Windows.MessageBox.Show(
         $"Are you sure you want to delete ALL reports for profile '{profileName}'?",
         "Confirm Delete All Profile Reports",
         System.Windows.MessageBoxButton.YesNo,
         System.Windows.MessageBoxImage.Warning);

      if (result == System.Windows.MessageBoxResult.Yes)
      {
         try
         {
            // ExecuteDelete returns the number of rows removed, which feeds the status text; a
            // profile with nothing left to delete is reported as "Deleted 0 reports".
            int deletedCount = DeleteReportsByProfileId(profileId);
            StatusMessage = $"Deleted {deletedCount} reports for profile '{profileName}'.";
            RefreshData();
         }
         catch (Exception ex)
         {
            _logger.LogError(ex, $"Failed to delete reports for profile ID {profileId}");
            StatusMessage = $"Error deleting reports: {ex.Message}";
         }
      }
   }

   [RelayCommand]
   private void DeleteReportsOlderThan1Year(Window window)
   {
      DeleteReportsOlderThan(1, window);
   }

   [RelayCommand]
   private void DeleteReportsOlderThan2Years(Window window)
   {
      DeleteReportsOlderThan(2, window);
   }

   private void DeleteReportsOlderThan(int years, Window window)
   {
      var result = System.Windows.MessageBox.Show(window,
         $"Are you sure you want to delete all reports older than {years} year(s)?",
         "Confirm Delete",
         System.Windows.MessageBoxButton.YesNo,
         System.Windows.MessageBoxImage.Warning);

      if (result == System.Windows.MessageBoxResult.Yes)
      {
         try
         {
            // Local time, and the later comparison is strict: with years = 2, a report created one
            // second before now-minus-two-years is removed, while one created exactly at that
            // instant is kept.
            DateTime cutoffDate = DateTime.Now.AddYears(-years);
            int deletedCount = DeleteReportsOlderThanDate(cutoffDate);
            StatusMessage = $"Deleted {deletedCount} reports older than {years} year(s).";
            RefreshData();
         }
         catch (Exception ex)
         {
            _logger.LogError(ex, $"Failed to delete reports older than {years} years");
            StatusMessage = $"Error deleting reports: {ex.Message}";
         }
      }
   }

   [RelayCommand]
   private void RefreshData()
   {
      // Set first, so an error from the load replaces it.
      StatusMessage = "Report history refreshed.";
      LoadReportHistory();
   }

   private void LoadReportHistory()
   {
      try
      {
         ReportHistoryTree.Clear();

         // Get all profiles and reports from the database
         var profiles = _db.Profiles.ToList();
         // Both tables are read whole and matched in memory, so this takes one query per table
         // instead of one per profile.
         var reports = _db.Reports.ToList();

         foreach (var profile in profiles)
         {
            // Find all reports for this profile
            var profileReports = reports.Where(r => r.ProfileId == profile.Id).ToList();
            // Profiles with no reports get no node, so an empty profile never appears in the tree.
            if (profileReports.Any())
            {
               var profileItem = new HistoryTreeItem
               {
                  Name = profile.Name,
                  ProfileId = profile.Id
               };

               // Add each report as a child
               foreach (var report in profileReports.OrderByDescending(r => r.ReportCreatedDT))
               {
                  // Children are added newest first: for a profile with reports from three runs,
                  // the top child is the latest, each labelled by its creation time in yyyy-MM-dd
                  // HH:mm:ss form.
                  var reportItem = new HistoryTreeItem
                  {
                     Name = report.ReportCreatedDT.ToString("yyyy-MM-dd HH:mm:ss"),
                     ReportId = report.Id,
                     ProfileId = profile.Id
                  };
                  profileItem.Children.Add(reportItem);
               }

               ReportHistoryTree.Add(profileItem);
            }
         }
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Failed to load report history");
         StatusMessage = $"Error loading history: {ex.Message}";
      }
   }

   // Each delete removes the reports' stored objects, entries and principals with them (the
   // database cascades from the report).
   internal void DeleteReportById(int reportId)
   {
      // ExecuteDelete issues one SQL DELETE without loading entities, so Report instances already
      // tracked by this context are not updated; the commands rebuild the tree afterwards from a
      // fresh query.
      _db.Reports.Where(r => r.Id == reportId).ExecuteDelete();
   }

   internal int DeleteReportsByProfileId(int profileId)
   {
      return _db.Reports.Where(r => r.ProfileId == profileId).ExecuteDelete();
   }

   internal int DeleteReportsOlderThanDate(DateTime cutoffDate)
   {
      return _db.Reports.Where(r => r.ReportCreatedDT < cutoffDate).ExecuteDelete();
   }
}
