/*
 * Edits one Profile for the UI: its domain or custom server, scan target, entry points and
 * optional stored credentials. Assigning SelectedProfile loads its credentials and maps its fields
 * onto display choices, and the change handlers write later choices back onto the tracked Profile
 * entity. SaveProfile validates, inserts a new profile first so it has an Id, writes credentials
 * to the database or to Windows Credential Manager according to the user setting, then commits and
 * raises OnProfileSaved. Cancel reverts tracked edits through DiscardChanges and raises the same
 * event. The domain list loads asynchronously from the constructor, and domain matching waits
 * until that load ends.
 */
using System.Net;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Windows;
using AdysTech.CredentialManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.DirectoryServices;
using ADPermissionsReporter.Database;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using NLog.Targets;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Dialogs;
using ADPermissionsReporter.Utils;

namespace ADPermissionsReporter.ViewModels;

public partial class ProfileViewModel : ViewModelBaseWithId
{
    /// <summary>
    /// Edits stay pending in this context's change tracker until SaveChanges, which is what lets
    /// DiscardChanges find and revert them.
    /// </summary>
    private readonly SQLiteDbContext _db;

    private readonly ILogger<ProfileViewModel> _log;

    private readonly UserSettingsHelper _settings;

    private readonly IDialogFacade _dialog;

    private int _viewModelId = 100;

    /// <summary>
    /// Starts at 100 and takes any assigned value; it is sent back as ActionViewModelId when the
    /// profile is saved or cancelled.
    /// </summary>
    public override int ViewModelId { 
        get => _viewModelId; 
        set => _viewModelId = value;
    }

    [ObservableProperty]
    private bool useCredentials;

    [ObservableProperty]
    private string username;

    // Password handling
    [ObservableProperty]
    private bool hasExistingPassword;

    /// <summary>
    /// existingPassword holds the password read from the credential store, and newPassword holds
    /// what was typed through SetPassword; SaveCredentials prefers the typed one.
    /// </summary>
    private string existingPassword;
    private string newPassword;
    // Method to handle password box password changed
    public void SetPassword(string value)
    {
        // HasExistingPassword becomes true only while the box is empty and a stored password was
        // loaded. Typing any character turns it false, and clearing the box turns it true again.
        newPassword = value;
        HasExistingPassword = string.IsNullOrEmpty(value) && existingPassword != null;
    }

    /// <summary>
    /// Target name shared by the load, save and remove calls to Windows Credential Manager; profile
    /// 7 gives "ADPermissionsReporter:7".
    /// </summary>
    private string GetCredentialKey(int profileId)
    {
        return $"ADPermissionsReporter:{profileId}";
    }

    [ObservableProperty]
    private string validationMessage;

    [ObservableProperty]
    private Profile selectedProfile;

    [ObservableProperty]
    private ObservableCollection<string> domainList = new();

    private ObservableCollection<string> _domainListWithCustom = null;
    /// <summary>
    /// Built lazily as a copy of DomainList with the "Custom..." sentinel appended, so it always
    /// has at least one entry. LoadDomainsAsync sets the cache to null so that the next read
    /// rebuilds it.
    /// </summary>
    public ObservableCollection<string> DomainListWithCustom
    {
        get
        {
            if (_domainListWithCustom == null)
            {
                _domainListWithCustom = new ObservableCollection<string>(DomainList);
                _domainListWithCustom.Add("Custom...");
            }
            return _domainListWithCustom;
        }
    }

    /// <summary>
    /// While true, UpdateDomainSelection skips matching a profile's DomainName against the list,
    /// because a domain that is not yet loaded would be wrongly turned into a custom server.
    /// </summary>
    [ObservableProperty]
    private bool isDomainsLoading;

    [ObservableProperty]
    private string selectedDomain;

    [ObservableProperty]
    private bool isCustomDomain;

    /// <summary>
    /// Display strings whose text without spaces is matched against ScanTargetObjects names, in
    /// OnSelectedProfileChanged and OnSelectedScanTargetChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> scanTargetList = new ObservableCollection<string>()
    {
        "Organizational Units",
        "Containers",
        "Group Policy Objects",
        "All Objects",
        "Custom Filter"
    };

    [ObservableProperty]
    private ObservableCollection<ScanDepth> scanDepthList = new ObservableCollection<ScanDepth>()
    {
        ScanDepth.Base,ScanDepth.OneLevel,ScanDepth.Subtree
    };

    [ObservableProperty]
    private string selectedScanTarget;

    [ObservableProperty]
    private bool isCustomFilter;

    /// <summary>
    /// Raised on both save and cancel with a null sender; NewProfileId carries the saved profile's
    /// Id, or 0 when cancelling with no profile.
    /// </summary>
    public event EventHandler<RemoveTabEventArgs>? OnProfileSaved;

    public ProfileViewModel(SQLiteDbContext db, ILogger<ProfileViewModel> logger, UserSettingsHelper userSettings, IDialogFacade dialog)
    {
        _db = db;
        _log = logger;
        _settings = userSettings;
        _dialog = dialog;
        // LoadDomainsAsync catches its own exceptions, so the discarded task does not fault
        // unobserved; its finally block runs UpdateDomainSelection once loading ends.
        _ = LoadDomainsAsync();      // fire-and-forget initial load
    }

    /// <summary>
    /// A CustomServer takes precedence over DomainName. A DomainName is kept only if it appears in
    /// the loaded list, otherwise it is moved into CustomServer. Each assignment to SelectedDomain
    /// runs OnSelectedDomainChanged, so the order of the steps below matters.
    /// </summary>
    private void UpdateDomainSelection()
    {
        _log?.LogDebug("Updating domain selection for profile: {ProfileName}", SelectedProfile?.Name);
        
        if (SelectedProfile == null)
            return;

        if (!string.IsNullOrEmpty(SelectedProfile.CustomServer))
        {
            IsCustomDomain = true;
            SelectedDomain = "Custom...";
        }
        else if (!string.IsNullOrEmpty(SelectedProfile.DomainName))
        {
            // Returns without choosing anything; LoadDomainsAsync calls this method again from its
            // finally block.
            if (IsDomainsLoading)
            {
                // defer this until domains are loaded
                // UpdateDomainSelection() is called again when load finished
                return;
            }

            // Check if the domain name is in our list of known domains
            _log?.LogDebug("Checking if domain {DomainName} is custom", SelectedProfile.DomainName);
            if (DomainListWithCustom.Contains(SelectedProfile.DomainName))
            {
                _log?.LogDebug("Domain {DomainName} found in list", SelectedProfile.DomainName);
                IsCustomDomain = false;
                SelectedDomain = SelectedProfile.DomainName;
            }
            else
            {
                // It's not in our list, treat it as a custom domain
                SelectedProfile.CustomServer = SelectedProfile.DomainName;
                // 389 is the standard LDAP port and is used only when no port is set.
                SelectedProfile.CustomPort = SelectedProfile.CustomPort ?? "389";
                IsCustomDomain = true;
                SelectedDomain = "Custom...";
                // This must come after SelectedDomain is set: OnSelectedDomainChanged keeps
                // DomainName when CustomServer is already filled, so the name is cleared only
                // here.
                SelectedProfile.DomainName = null; // Clear since we're using custom
            }
        }
        else
        {
            // With no domains loaded, the first entry is the "Custom..." sentinel itself, so
            // custom mode is chosen. Otherwise the first domain is picked and
            // OnSelectedDomainChanged copies it into DomainName.
            SelectedDomain = DomainListWithCustom.FirstOrDefault() ?? "Custom...";
            IsCustomDomain = SelectedDomain == "Custom...";
        }

    }

    /// <summary>
    /// The first failed check sets ValidationMessage and stops. OnProfileSaved is raised only after
    /// every step succeeds, and any exception ends in the catch with the message shown.
    /// </summary>
    [RelayCommand]
    private void SaveProfile()
    {
        try
        {
            // Validation
            if (!ValidateProfile())
                return;

            // An Id of zero or below means the profile has not been stored yet.
            var isNewProfile = SelectedProfile.Id <= 0;

            // Only a new profile needs a typed password. An existing one may keep the stored
            // password. This is checked before a new profile is first saved.
            if (UseCredentials && isNewProfile && !HasExistingPassword && string.IsNullOrEmpty(newPassword))
            {
                ValidationMessage = "Password is required for new profile";
                return;
            }

            // This first SaveChanges gives the profile its database Id before the credentials,
            // which are keyed by that Id, are written.
            if (isNewProfile)
            {
                _db.Profiles.Add(SelectedProfile);
                _db.SaveChanges();
            }
            // Update credentials if needed
            if (UseCredentials)
            {
                SaveCredentials();
            }
            else
            {
                RemoveCredentials();
            }

            // Commits the credential rows and the CredentialsKey changes staged above, together
            // with any other pending edits.
            _db.SaveChanges();

            // Close the dialog
            OnProfileSaved?.Invoke(null, new RemoveTabEventArgs
            {
                ActionViewModelId = ViewModelId,
                NewProfileId = SelectedProfile!.Id // must now be set
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to save profile");
            ValidationMessage = "Failed to save profile: " + ex.Message;
        }
    }

    /// <summary>
    /// The checks run in order and only the first failure is reported. A port is checked only in
    /// custom mode, and must parse as an integer from 1 to 65535, so "0", "70000" or "abc" are
    /// rejected.
    /// </summary>
    private bool ValidateProfile()
    {
        if (SelectedProfile == null)
        {
            ValidationMessage = "No profile selected";
            return false;
        }

        if (string.IsNullOrWhiteSpace(SelectedProfile.Name))
        {
            ValidationMessage = "Profile name is required";
            return false;
        }

        if (IsCustomDomain)
        {
            if (string.IsNullOrWhiteSpace(SelectedProfile.CustomServer))
            {
                ValidationMessage = "Custom server name is required";
                return false;
            }

            if (!int.TryParse(SelectedProfile.CustomPort, out int port) || port < 1 || port > 65535)
            {
                ValidationMessage = "Invalid port number";
                return false;
            }
        }
        else if (string.IsNullOrWhiteSpace(SelectedProfile.DomainName))
        {
            ValidationMessage = "Domain selection is required";
            return false;
        }

        if (UseCredentials && string.IsNullOrWhiteSpace(Username))
        {
            ValidationMessage = "Username is required when using credentials";

            return false;
        }

        // Clear validation message on success
        ValidationMessage = null;
        return true;
    }

    /// <summary>
    /// Reads from the store chosen by the user setting; no matching credential leaves
    /// UseCredentials unchanged. Errors are logged and shown, not thrown.
    /// </summary>
    private void LoadCredentials()
    {
        try
        {
            if (_settings.StoreCredentialsInDatabase)
            {
                var existingCredential = _db.ProfileCredentials
                    .FirstOrDefault(x => x.ProfileId == SelectedProfile!.Id);

                // The database path needs both a stored row and the profile's CredentialsKey,
                // which is passed to DecryptCredentials.
                if (existingCredential != null && !string.IsNullOrEmpty(SelectedProfile.CredentialsKey))
                {
                    var (username, password) = CredentialsHelper.DecryptCredentials(
                        existingCredential.EncryptedData,
                        SelectedProfile.CredentialsKey
                    );

                    UseCredentials = true;
                    Username = username;
                    // The password is kept only in memory, so that a save with an empty password
                    // box can write it again.
                    existingPassword = password;
                    HasExistingPassword = true;
                }
            }
            else
            {
                var creds = CredentialManager.GetCredentials(GetCredentialKey(SelectedProfile.Id), CredentialType.Generic);
                if (creds != null)
                {
                    UseCredentials = true;
                    Username = creds.UserName;
                    existingPassword = creds.Password;
                    HasExistingPassword = true;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to load credentials");
            ValidationMessage = "Error loading credentials: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes to one store and removes any database row in the other case, so both stores do not
    /// hold the credential at once. On failure it logs, sets the message and rethrows, so
    /// SaveProfile's catch replaces the message and the save stops.
    /// </summary>
    private void SaveCredentials()
    {
        try
        {

            if (UseCredentials && !string.IsNullOrEmpty(Username))
            {
                // Order of choice: the typed password, then the loaded one, then an empty string.
                var password = string.IsNullOrEmpty(newPassword) ? (existingPassword ?? string.Empty) : newPassword;

                // Validate encryption consistency
                CredentialsHelper.ValidateDecryption(Username, password, Guid.NewGuid().ToString("N"));

                if (_settings.StoreCredentialsInDatabase)
                {
                    // Store in database
                    SelectedProfile.CredentialsKey = Guid.NewGuid().ToString("N");
                    // Each save creates a new CredentialsKey and encrypts the data again under it.
                    // The row is updated or added here and stored by SaveProfile's later
                    // SaveChanges.
                    var encryptedData = CredentialsHelper.EncryptCredentials(
                        Username,
                        password,
                        SelectedProfile.CredentialsKey
                    );

                    var existingCredential = _db.ProfileCredentials
                        .FirstOrDefault(x => x.ProfileId == SelectedProfile.Id);

                    if (existingCredential != null)
                    {
                        existingCredential.EncryptedData = encryptedData;
                    }
                    else
                    {
                        _db.ProfileCredentials.Add(new ProfileCredential
                        {
                            ProfileId = SelectedProfile.Id,
                            EncryptedData = encryptedData
                        });
                    }
                }
                else
                {
                    // Store in Windows Credential Manager
                    var cred = new NetworkCredential(Username, password);
                    
                    // The credential is stored as a Generic entry under the per-profile target
                    // name from GetCredentialKey.
                    CredentialManager.SaveCredentials(
                        GetCredentialKey(SelectedProfile.Id),
                        cred,
                        CredentialType.Generic,
                        false
                    );

                    // Remove database credential if exists
                    var existingCredential = _db.ProfileCredentials
                        .FirstOrDefault(x => x.ProfileId == SelectedProfile.Id);
                    // Once the credential is in Windows Credential Manager, the database row and
                    // its CredentialsKey are dropped.
                    if (existingCredential != null)
                    {
                        _db.ProfileCredentials.Remove(existingCredential);
                        SelectedProfile.CredentialsKey = null;
                    }
                }
            }
            else
            {
                RemoveCredentials();
            }

        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to save credentials");
            ValidationMessage = "Error saving credentials: " + ex.Message;
            throw;
        }
    }

    /// <summary>
    /// Clears only the store the current setting selects. A failed removal from Windows Credential
    /// Manager is logged and not thrown. The in-memory password state is reset in both cases.
    /// </summary>
    private void RemoveCredentials()
    {
        if (_settings.StoreCredentialsInDatabase)
        {
            var existingCredential = _db.ProfileCredentials
                .FirstOrDefault(x => x.ProfileId == SelectedProfile.Id);
            if (existingCredential != null)
            {
                _db.ProfileCredentials.Remove(existingCredential);
                SelectedProfile.CredentialsKey = null;
            }
        }
        else
        {
            try
            {
                CredentialManager.RemoveCredentials(
                    GetCredentialKey(SelectedProfile.Id),CredentialType.Generic
                );
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to remove Windows credentials");
            }
        }

        existingPassword = null;
        newPassword = null;
        HasExistingPassword = false;
    }

    /// <summary>
    /// Reverts tracked edits, then raises the same event as a save, so the listener closes the view
    /// either way.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        DiscardChanges();
        OnProfileSaved?.Invoke(null, new RemoveTabEventArgs()
        {
            ActionViewModelId = ViewModelId,
            NewProfileId = SelectedProfile?.Id ?? 0
        });
    }

    /// <summary>
    /// Undoes unsaved edits to a stored profile and its entry points, so that a later save of the
    /// shared database context does not store them. Returns whether there was anything to undo.
    /// </summary>
    public bool DiscardChanges()
    {
        // Only a stored profile (Id above 0) has database values to return to; a new one returns
        // false.
        if (SelectedProfile is not { Id: > 0 } profile)
            return false;
        // Collects every tracked entry point of this profile that has been added, changed or
        // marked for deletion.
        var changedEntryPoints = _db.ChangeTracker.Entries<AuditEntryPoint>()
            .Where(e => e.Entity.ProfileId == profile.Id && e.State != EntityState.Unchanged).ToList();
        var profileEntry = _db.Entry(profile);
        if (changedEntryPoints.Count == 0 && profileEntry.State == EntityState.Unchanged)
            return false;
        foreach (var entry in changedEntryPoints)
        {
            // A new entry point is never stored; detaching it and taking it out of the collection
            // makes the next SaveChanges ignore it.
            if (entry.State == EntityState.Added)
            {
                entry.State = EntityState.Detached;
                profile.EntryPoints.Remove(entry.Entity);
            }
            else
            {
                // Reload restores the database values and sets the entry to Unchanged; an entry
                // point taken out by RemoveEntryPoint is then put back into the collection.
                entry.Reload();
                if (!profile.EntryPoints.Contains(entry.Entity))
                    profile.EntryPoints.Add(entry.Entity);
            }
        }
        // Reloaded last, so the profile's own fields return to their stored values as well.
        profileEntry.Reload();
        return true;
    }
    /// <summary>
    /// Sets IsDomainsLoading first so that UpdateDomainSelection waits; on failure the previous
    /// DomainList stays as it was.
    /// </summary>
    public async Task LoadDomainsAsync()
    {
        try
        {
            IsDomainsLoading = true;

            var availableDomains = await ADUtils.GetAvailableDomainsAsync(_log, null);
            
            DomainList = new ObservableCollection<string>(availableDomains);
            // Assigning DomainList already raised a notification through OnDomainListChanged;
            // clearing the cache first lets this second notification return a list that includes
            // the new domains.
            _domainListWithCustom = null;  // Clear cache to regenerate with new domains
            OnPropertyChanged(nameof(DomainListWithCustom));
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Failed to load available domains");
        }
        finally
        {
            IsDomainsLoading = false;
            // Runs even after a failure. A profile whose DomainName is missing from a list that is
            // still empty is then converted to a custom server.
            UpdateDomainSelection();
        }
    }

    /// <summary>
    /// Only a dialog result of Save with at least one path changes the profile; cancel or an empty
    /// selection leaves it as it was.
    /// </summary>
    [RelayCommand]
    private void AddEntryPoint()
    {
        try
        {
            if (SelectedProfile == null)
                return;

            // Create a copy of profile for the dialog to use
            var dialogProfile = new Profile
            {
                Id = SelectedProfile.Id,
                DomainName = SelectedProfile.DomainName,
                CustomServer = SelectedProfile.CustomServer,
                CustomPort = SelectedProfile.CustomPort,
                UseCredentials = SelectedProfile.UseCredentials,
                CredentialsKey = SelectedProfile.CredentialsKey,
                Credential = SelectedProfile.Credential
            };

            // Gets a copy holding only the connection fields, so the dialog cannot change the
            // profile being edited.
            var result = _dialog.ShowSelectContainerDialog(
                Application.Current.MainWindow,
                dialogProfile,  // Use temporary profile
                false);

            if (result.DialogResult == Dialogs.DialogResult.Save && result.Paths?.Any() == true)
            {
                // Picking entry points turns off whole-domain scanning.
                SelectedProfile.ScanEntireDomain = false;
                if (SelectedProfile.EntryPoints == null)
                {
                    SelectedProfile.EntryPoints = new ObservableCollection<AuditEntryPoint>();
                }

                // Add selected OUs as entry points
                foreach (var location in result.Paths)
                {
                    // For an unsaved profile, ProfileId here is still zero or negative.
                    var entryPoint = new AuditEntryPoint
                    {
                        ProfileId = SelectedProfile.Id,
                        ObjectPath = location.RawDistinguishedName,
                        DisplayName = location.Name,
                        Type = GetEntryPointType(location),
                        Added = DateTime.Now
                    };

                    SelectedProfile.EntryPoints.Add(entryPoint);
                }
                
                // nameof gives only the member name, so the second and third calls raise
                // "EntryPoints" and "ScanEntireDomain" on this view model; the first makes
                // bindings that go through SelectedProfile read it again.
                OnPropertyChanged(nameof(SelectedProfile));
                OnPropertyChanged(nameof(SelectedProfile.EntryPoints));
                OnPropertyChanged(nameof(SelectedProfile.ScanEntireDomain));
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to add entry point");
            ValidationMessage = "Failed to add entry point: " + ex.Message;
        }
    }

    private AuditEntryPointType GetEntryPointType(LocationItem location)
    {
        // The leading component decides. "CN=Users,DC=corp" and "CN=X,OU=Sales,DC=corp" give
        // Container, while "OU=Sales,DC=corp" gives OrganizationalUnit.
        if (location.DistinguishedName.StartsWith("OU="))
            return AuditEntryPointType.OrganizationalUnit;
        // StartsWith is case-sensitive, so a lowercase "ou=" or a leading "DC=" falls through to
        // DomainObject.
        if(location.DistinguishedName.StartsWith("CN="))
            return AuditEntryPointType.Container;
        return AuditEntryPointType.DomainObject;
    }

    /// <summary>
    /// Only changes the collection; the database is changed on the next SaveChanges, and until then
    /// DiscardChanges can restore the item.
    /// </summary>
    [RelayCommand]
    private void RemoveEntryPoint(AuditEntryPoint entryPoint)
    {
        if (SelectedProfile?.EntryPoints != null && entryPoint != null)
        {
            SelectedProfile.EntryPoints.Remove(entryPoint);
            OnPropertyChanged(nameof(SelectedProfile));
        }
    }

    /// <summary>
    /// Empties the collection but leaves ScanEntireDomain unchanged.
    /// </summary>
    [RelayCommand]
    private void ClearEntryPoints()
    {
        if (SelectedProfile?.EntryPoints != null)
        {
            SelectedProfile.EntryPoints.Clear();
            OnPropertyChanged(nameof(SelectedProfile));
        }
    }

    /// <summary>
    /// Copies the flag onto the profile so that it is stored with the profile.
    /// </summary>
    partial void OnUseCredentialsChanged(bool value)
    {
        if (SelectedProfile != null)
        {
            SelectedProfile.UseCredentials = value;
        }
    }

    /// <summary>
    /// Setting UseCredentials runs OnUseCredentialsChanged, which writes the same value back, and
    /// LoadCredentials may then set it to true.
    /// </summary>
    partial void OnSelectedProfileChanged(Profile? oldValue, Profile newValue)
    {
        if (newValue != null)
        {
            UseCredentials = newValue.UseCredentials;
            // Load credentials if profile exists in DB and has credentials key
            if (newValue.Id > 0)
            {
                LoadCredentials();
            }
            UpdateDomainSelection();
            // For example, "Group Policy Objects" becomes "GroupPolicyObjects" before comparison.
            // If nothing matches, "Organizational Units" is shown, and OnSelectedScanTargetChanged
            // writes that choice back if it parses.
            SelectedScanTarget = ScanTargetList.FirstOrDefault(x => x.Replace(" ", "") == newValue.ScanTarget.ToString()) ?? "Organizational Units";
            IsCustomFilter = newValue.ScanTarget == ScanTargetObjects.CustomFilter;

        }
    }

    partial void OnDomainListChanged(ObservableCollection<string> value)
    {
        OnPropertyChanged(nameof(DomainListWithCustom));
    }

    /// <summary>
    /// Keeps DomainName, CustomServer and CustomPort consistent with the chosen entry; nothing
    /// happens with no profile or an unchanged value.
    /// </summary>
    partial void OnSelectedDomainChanged(string? oldValue, string newValue)
    {
        if (SelectedProfile == null)
            return;

        if (oldValue == newValue)
            return;

        _log?.LogDebug("Domain changed from {OldValue} to {NewValue}", oldValue, newValue);
        if (newValue == "Custom...")
        {
            IsCustomDomain = true;
            // An existing custom server is kept. Otherwise DomainName is cleared and a null server
            // becomes "" so that the text box has a value.
            if (string.IsNullOrEmpty(SelectedProfile.CustomServer))
            {
                SelectedProfile.DomainName = null;
                SelectedProfile.CustomServer = SelectedProfile.CustomServer ?? "";
            }
            SelectedProfile.CustomPort = SelectedProfile.CustomPort ?? "389";
        }
        else
        {
            IsCustomDomain = false;
            SelectedProfile.DomainName = newValue;
            // Clear custom server/port if switching back to predefined domain
            if (oldValue == "Custom...")
            {
                // Leaving custom mode for a listed domain drops the server and port, so that only
                // DomainName identifies the target.
                SelectedProfile.CustomServer = null;
                SelectedProfile.CustomPort = null;
            }
        }
    }

    /// <summary>
    /// "Custom Filter" becomes "CustomFilter" and turns on IsCustomFilter. A value that does not
    /// parse leaves the profile's ScanTarget as it was.
    /// </summary>
    partial void OnSelectedScanTargetChanged(string value)
    {
        if (SelectedProfile != null && Enum.TryParse(value.Replace(" ", ""), out ScanTargetObjects enumValue))
        {
            SelectedProfile.ScanTarget = enumValue;

            IsCustomFilter = enumValue == ScanTargetObjects.CustomFilter;

        }
    }
}
