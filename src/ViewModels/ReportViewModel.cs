/*
 * Each report tab owns one Report, filled either by GenerateReportAsync through the Generator or
 * by LoadReportAsync from the database. Both paths put the root objects into ReportTree, which
 * every view and command reads. The table and principal views are built from those trees on
 * demand. PrincipalDetails is shared by the object and principal selections and is replaced by
 * whichever changed last. IsGenerating and IsSaved gate the cancel, save and export commands, and
 * errors go into ErrorsCollection, whose count opens or closes the error pane.
 */
using ADPermissionsReporter.Core;
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Export;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace ADPermissionsReporter.ViewModels;

/// <summary>
/// A principal that holds access somewhere in a report, with its access entries.
/// </summary>
public class PrincipalViewItem
{
    public required ADPrincipal Principal { get; init; }
    public List<Permission> Permissions { get; } = [];
    /// <summary>
    /// A principal without a display name is shown by its SID string.
    /// </summary>
    public string DisplayName => Principal.DisplayName ?? Principal.SidString;
    public string TypeString => Principal.TypeString;
    public int PermissionCount => Permissions.Count;
}

/// <summary>
/// One report tab: generates a report from a profile, or shows a saved one, in its tree, table and
/// principal views.
/// </summary>
public partial class ReportViewModel : ViewModelBaseWithId
{
    private readonly ILogger<ReportViewModel> _log;
    private readonly SQLiteDbContext _db;
    private readonly UserSettingsHelper _settings;
    private readonly Generator _generator;
    private readonly ExportEngine _exportEngine;
    private readonly HistoryViewModel _history;
    /// <summary>
    /// A new source is made on each generation, so Cancel only ever stops the latest run.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public event EventHandler? OnExpandErrorLogSplitter;
    public event EventHandler? OnCollapseErrorLogSplitter;

    /// <summary>
    /// The tab button's text on the main window, which shows the report's state.
    /// </summary>
    public TextBlock? MenuTextBlock { get; set; }

    [ObservableProperty]
    public partial Report? SelectedReport { get; set; }

    [ObservableProperty]
    public partial ADObject? SelectedObject { get; set; }

    [ObservableProperty]
    public partial PrincipalViewItem? SelectedPrincipal { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand), nameof(SaveCommand), nameof(ExportCommand))]
    public partial bool IsGenerating { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsSaved { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    public ObservableCollection<ADObject> ReportTree { get; } = [];
    public ObservableCollection<ProgressLogItem> ProgressLog { get; } = [];
    public ObservableCollection<ErrorLog> ErrorsCollection { get; } = [];
    public ObservableRangeCollection<Permission> PrincipalDetails { get; } = [];
    public ObservableRangeCollection<Permission> TableViewItems { get; } = [];
    public ObservableRangeCollection<PrincipalViewItem> PrincipalTree { get; } = [];

    public ReportViewModel(ILogger<ReportViewModel> logger, SQLiteDbContext db, UserSettingsHelper settings, Generator generator, ExportEngine exportEngine, HistoryViewModel history)
    {
        _log = logger;
        _db = db;
        _settings = settings;
        _generator = generator;
        _exportEngine = exportEngine;
        _history = history;
        ErrorsCollection.CollectionChanged += ErrorsCollection_CollectionChanged;
    }

    /// <summary>
    /// Every change to the error list raises one of the two events: the pane opens while errors
    /// exist and closes once the list is emptied.
    /// </summary>
    private void ErrorsCollection_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (ErrorsCollection.Count > 0)
            OnExpandErrorLogSplitter?.Invoke(this, EventArgs.Empty);
        else
            OnCollapseErrorLogSplitter?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A fire-and-forget entry for callers that cannot await. The walk's own errors are caught
    /// inside GenerateReportAsync.
    /// </summary>
    public async void GenerateReport(Profile profile)
    {
        await GenerateReportAsync(profile);
    }

    /// <summary>
    /// Walks the domain root, or each of the profile's entry points, off the UI thread, then saves
    /// the report when AutoSaveReports is on.
    /// </summary>
    public async Task GenerateReportAsync(Profile profile)
    {
        // A new Report is started on each run, so a previous run's objects and its cache are never
        // reused.
        SelectedReport = new Report { Profile = profile, ProfileId = profile.Id, ReportCreatedDT = DateTime.Now };
        ClearViews();
        ErrorsCollection.Clear();
        ProgressLog.Clear();
        IsSaved = false;
        _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        IsGenerating = true;
        StatusMessage = "Generating report...";
        try
        {
            // Progress<T> posts each report to the context it was created on, so ProgressLog is
            // only changed from the thread this method started on.
            var progress = new Progress<ProgressChangedArgs>(p => ProgressLog.Add(new ProgressLogItem(p.Type, p.Progress)));
            var report = SelectedReport;
            await Task.Run(() => _generator.Initialize(report, progress, token));

            // A profile with no entry points walks the domain root even when ScanEntireDomain is
            // off.
            bool wholeDomain = profile.ScanEntireDomain || profile.EntryPoints.Count == 0;
            var startPoints = wholeDomain
                ? [_generator.DomainDistinguishedName]
                : profile.EntryPoints.Select(e => e.ObjectPath).ToList();
            foreach (var distinguishedName in startPoints)
            {
                // Cancellation is checked here only between start points; the running walk sees
                // the token given to Initialize.
                if (token.IsCancellationRequested)
                    break;
                var root = await Task.Run(() => _generator.GenerateReportAsync(distinguishedName, wholeDomain));
                if (root is not null)
                    ReportTree.Add(root);
            }

            // On cancel, the roots already added stay in the tree, but the views are not rebuilt
            // and nothing is saved; finally still clears IsGenerating.
            if (token.IsCancellationRequested)
            {
                StatusMessage = "Report cancelled.";
                return;
            }
            // A view opened while the report was generating is built again with every entry point.
            if (TableViewItems.Count > 0)
                await GenerateTableView();
            if (PrincipalTree.Count > 0)
                await GeneratePrincipalView();
            StatusMessage = "Report finished.";
            if (_settings.AutoSaveReports)
                await SaveReportAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Report generation failed");
            ErrorsCollection.Add(new ErrorLog(ex));
            StatusMessage = "Report failed: " + ex.Message;
        }
        finally
        {
            IsGenerating = false;
        }
    }

    /// <summary>
    /// Shows a saved report in the same views as a generated one.
    /// </summary>
    public async Task LoadReportAsync(int reportId)
    {
        // Errors from Report.LoadAsync, such as an unknown id, reach the caller, and the views are
        // left empty.
        ClearViews();
        ErrorsCollection.Clear();
        SelectedReport = await Report.LoadAsync(_db, reportId);
        foreach (var root in SelectedReport.RootObjects)
            ReportTree.Add(root);
        // A loaded report is already stored, so Save stays disabled.
        IsSaved = true;
        StatusMessage = $"Report of {SelectedReport.ReportCreatedDT:yyyy-MM-dd HH:mm}.";
    }

    private void ClearViews()
    {
        ReportTree.Clear();
        PrincipalDetails.Clear();
        TableViewItems.Clear();
        PrincipalTree.Clear();
        SelectedObject = null;
    }

    private bool CanCancel() => IsGenerating;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Only signals the token; generation stops at its next check.
        _cancellation?.Cancel();
    }

    private bool CanSave() => !IsGenerating && !IsSaved && ReportTree.Count > 0;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        try
        {
            await SaveReportAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Saving the report failed");
            ErrorsCollection.Add(new ErrorLog(ex));
        }
    }

    private async Task SaveReportAsync()
    {
        // The roots in ReportTree are what gets stored, together with everything below them.
        await SelectedReport!.SaveAsync(_db, ReportTree);
        IsSaved = true;
        StatusMessage = "Report saved.";
        // The history lists the new report.
        _history.RefreshDataCommand.Execute(null);
    }

    partial void OnSelectedObjectChanged(ADObject? value)
    {
        // An object's entries are grouped on each selection, so the shown list follows the
        // profile's current setting.
        PrincipalDetails.AddRange(value is null ? [] : GroupEntries(value.ACL), true);
    }

    partial void OnSelectedPrincipalChanged(PrincipalViewItem? value)
    {
        // Similar entries are grouped within each object only, as the tree's pane does for its one object.
        PrincipalDetails.AddRange(value is null ? [] : value.Permissions.GroupBy(p => p.Object).SelectMany(GroupEntries).ToList(), true);
    }

    /// <summary>
    /// With the profile's GroupSimilarPermissions on, entries that differ only in their rights are
    /// shown as one, the others in its AdditionalPermissions.
    /// </summary>
    private List<Permission> GroupEntries(IEnumerable<Permission> entries)
    {
        // Entries are shared between views and selections, so each entry's grouping state is reset
        // before it is grouped again. For example, three entries alike except for their rights
        // give one shown entry with two AdditionalPermissions and a CombinedPermissionsCount of 3.
        var shown = new List<Permission>();
        bool group = SelectedReport?.Profile?.GroupSimilarPermissions ?? false;
        foreach (var entry in entries)
        {
            entry.AdditionalPermissions = null;
            entry.CombinedPermissionsCount = 1;
            entry.ResetDisplayTextSummary();
            // Each entry is matched against the earlier shown entries only, so the first of a
            // similar set is the one that stays visible.
            var similar = group ? shown.FirstOrDefault(s => s.IsEqualOtherThanPermissions(entry)) : null;
            if (similar is null)
            {
                shown.Add(entry);
                continue;
            }
            (similar.AdditionalPermissions ??= []).Add(entry);
            similar.CombinedPermissionsCount++;
            similar.ResetDisplayTextSummary();
        }
        return shown;
    }

    /// <summary>
    /// One row per access entry of every object in the report.
    /// </summary>
    public async Task GenerateTableView()
    {
        var roots = ReportTree.ToList();
        // Each entry is pointed at its object here, because the table and the grouping read
        // Permission.Object.
        var rows = await Task.Run(() => roots.SelectMany(r => r.SelfAndDescendants).SelectMany(o =>
        {
            foreach (var entry in o.ACL)
                entry.Object = o;
            return o.ACL;
        }).ToList());
        TableViewItems.AddRange(rows, true);
    }

    /// <summary>
    /// One row per principal that holds access in the report, with its entries.
    /// </summary>
    public async Task GeneratePrincipalView()
    {
        var roots = ReportTree.ToList();
        var rows = await Task.Run(() =>
        {
            // Keyed by SID, ignoring case, so a principal that holds access on many objects
            // becomes one row with all its entries.
            var items = new Dictionary<string, PrincipalViewItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var adObject in roots.SelectMany(r => r.SelfAndDescendants))
            {
                foreach (var entry in adObject.ACL)
                {
                    entry.Object = adObject;
                    if (!items.TryGetValue(entry.Principal.SidString, out var item))
                        items[entry.Principal.SidString] = item = new PrincipalViewItem { Principal = entry.Principal };
                    item.Permissions.Add(entry);
                }
            }
            // Rows are sorted by the shown name, ignoring case, which is the SID for principals
            // without a display name.
            return items.Values.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        });
        PrincipalTree.AddRange(rows, true);
    }

    private bool CanExport() => !IsGenerating && ReportTree.Count > 0;

    /// <summary>
    /// Asks for a file and exports the report's table or principal view to it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task Export(string? source)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV file (*.csv)|*.csv|Excel workbook (*.xlsx)|*.xlsx",
            FileName = (SelectedReport?.Profile?.Name ?? "Report") + $" {SelectedReport?.ReportCreatedDT:yyyy-MM-dd HHmm}"
        };
        if (dialog.ShowDialog() != true)
            return;
        // FilterIndex starts at 1, so 2 is the xlsx filter and any other index exports CSV.
        var format = dialog.FilterIndex == 2 ? ExportEngine.ExportFormat.Excel : ExportEngine.ExportFormat.CSV;
        // Any source other than the principal view's name, null included, exports the table view.
        var exportSource = source == nameof(ExportEngine.ExportSource.PrincipalView) ? ExportEngine.ExportSource.PrincipalView : ExportEngine.ExportSource.TableView;
        StatusMessage = "Exporting...";
        var result = await _exportEngine.ExportAsync(SelectedReport!, ReportTree, exportSource, format, dialog.FileName);
        StatusMessage = result.Success ? "Exported to " + result.FilePath : "Export failed: " + result.Error;
    }

    [RelayCommand]
    private void OpenExportSettings()
    {
        // MainViewModel is resolved from the service provider here too rather than held by this
        // tab.
        App.ServiceProvider.GetRequiredService<MainViewModel>().OpenExportSettings();
    }
}
