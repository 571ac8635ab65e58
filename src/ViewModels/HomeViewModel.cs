/*
 * Lists the stored profiles by name and forwards each action on the selected profile to the
 * MainViewModel held by the service provider. The constructor preselects the profile used last.
 * GenerateReport records that profile's id through UserSettingsHelper, so the next start selects
 * it again. The edit, clone and report commands stay disabled while nothing is selected.
 */
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace ADPermissionsReporter.ViewModels;

/// <summary>
/// The home screen: the saved profiles and what can be done with them.
/// </summary>
public partial class HomeViewModel : ViewModelBaseWithId
{
    private readonly ILogger<HomeViewModel> _log;
    private readonly SQLiteDbContext _db;
    private readonly UserSettingsHelper _settings;

    /// <summary>
    /// This fixed id of 1 identifies the home screen among the view models.
    /// </summary>
    public override int ViewModelId => 1;

    [ObservableProperty]
    private ObservableCollection<Profile> profiles = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProfileCommand), nameof(CloneProfileCommand), nameof(GenerateReportCommand))]
    private Profile? selectedProfile;

    public HomeViewModel(ILogger<HomeViewModel> logger, SQLiteDbContext db, UserSettingsHelper settings)
    {
        _log = logger;
        _db = db;
        _settings = settings;
        RefreshProfileList(_settings.LastUsedProfileId);
    }

    /// <summary>
    /// Reloads the profiles and selects the one with id, or the first when there is none.
    /// </summary>
    public void RefreshProfileList(int id)
    {
        try
        {
            // EntryPoints and Credential are loaded with each profile, so the screens the profile
            // is handed to have them without another query.
            Profiles = new ObservableCollection<Profile>(_db.Profiles
                .Include(p => p.EntryPoints)
                .Include(p => p.Credential)
                .OrderBy(p => p.Name)
                .ToList());
            // An id that no longer exists, such as that of a deleted profile, falls back to the
            // first profile by name, or to null when there are none.
            SelectedProfile = Profiles.FirstOrDefault(p => p.Id == id) ?? Profiles.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure the previous list and selection stay as they were.
            _log.LogError(ex, "Failed to load profiles");
        }
    }

    private bool HasSelectedProfile() => SelectedProfile is not null;

    /// <summary>
    /// Resolved on each use from the service provider rather than held in a field.
    /// </summary>
    private static MainViewModel Main => App.ServiceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private void NewProfile()
    {
        Main.NewProfile();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void EditProfile()
    {
        Main.EditProfile(SelectedProfile!);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void CloneProfile()
    {
        Main.CloneProfile(SelectedProfile!);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private void GenerateReport()
    {
        // Stored before the report starts, so the choice is kept even if generation fails.
        _settings.LastUsedProfileId = SelectedProfile!.Id;
        Main.GenerateReport(SelectedProfile);
    }
}
