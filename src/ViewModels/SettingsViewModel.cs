/*
 * Holds the state for the settings screen. It loads stored preferences, version details and the
 * license state, and writes each toggle back to the user settings helper as it changes. Most
 * license-related properties are computed on every read from a fresh license lookup, so
 * RegisterLicense raises change notifications for them by hand. The commands open renewal pages in
 * the browser, register a license, move saved profile credentials between the database and Windows
 * Credential Manager, rebuild NLog file logging, and run a manual update check. The database
 * context is used both to create the persistent user ID and to load and save profiles during
 * credential migration.
 */
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Dialogs;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using AdysTech.CredentialManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ADPermissionsReporter.ViewModels
{
    public partial class SettingsViewModel : ViewModelBaseWithId
    {
        #region Private fields

        private readonly ILogger<SettingsViewModel> _log;
        /// <summary>
        /// Used directly for the user ID row and for loading and saving profiles and their
        /// credential rows during migration.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly IDialogFacade _dialog;
        private readonly UserSettingsHelper _userSettings;
        private readonly LicenseHelper _license;

        /// <summary>
        /// Returned through the ViewModelId override and not changed anywhere in this class.
        /// </summary>
        private int _viewModelId = 4;

        #endregion

        public override int ViewModelId => _viewModelId;

        /// <summary>
        /// Calls the license helper on every access, so each derived property below makes its own
        /// lookup and can see a different license after registration.
        /// </summary>
        public LicenseInfo LicenseInfo => _license.GetLicenseInfo();

        [ObservableProperty]
        bool autoSaveReports;

        [ObservableProperty]
        bool autoUpdateCheck;

        [ObservableProperty]
        string currentVersion;

        [ObservableProperty]
        string appName;

        [ObservableProperty]
        string appCompany;

        [ObservableProperty]
        string migrateResult;

        [ObservableProperty]
        string forceUpdateCheckResult;

        [ObservableProperty]
        string debugPath;

        [ObservableProperty]
        bool exportIncludeMetadata;

        [ObservableProperty]
        bool exportExcludeEmptyMetadataFields;

        [ObservableProperty]
        bool improveExportPerformance;

        [ObservableProperty]
        bool exportIncludeMembers;

        [ObservableProperty]
        bool exportExcludeMembersFromMain;

        /// <summary>
        /// Starts on the first tab, index 0.
        /// </summary>
        [ObservableProperty]
        int selectedTabIndex = 0;

        /// <summary>
        /// Raised with a null sender, and only after the register dialog returns Save.
        /// </summary>
        public event EventHandler<EventArgs> OnRegisterNewLicense;

        /// <summary>
        /// A getter with a side effect: the first read creates the ID and stores it, and later
        /// reads return the stored value.
        /// </summary>
        public string UserID
        {
            get
            {
                var user = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.UserID);
                if (user is null)
                {
                    // The "N" format gives 32 hex digits with no hyphens.
                    var userID = Guid.NewGuid().ToString("N");
                    _db.UserSettings.Add(new UserSetting()
                    {
                        Id = UserSetting.Option.UserID,
                        Value = userID
                    });
                    // Saved at once so that later reads, including the one sent with update
                    // checks, find the same ID.
                    _db.SaveChanges();
                    return userID;
                }
                else
                {
                    return user.Value;
                }
            }
        }

        /// <summary>
        /// Injected services are stored first, then display fields and toggle values are filled
        /// from version info and stored user settings.
        /// </summary>
        public SettingsViewModel(ILogger<SettingsViewModel> logger, SQLiteDbContext dbContext, IDialogFacade dialogFacade, UserSettingsHelper userSettings, LicenseHelper licenseHelper)
        {
            // Injected services
            _log = logger;
            _db = dbContext;
            _dialog = dialogFacade;
            _userSettings = userSettings;
            _license = licenseHelper;

            var currentVersionNumber = VersionUtils.GetCurrentVersionNumber();
            var fileVersionInfo = VersionUtils.GetCurrentVersionInfo();

            // With no file version info, AppName and AppCompany stay null.
            if (fileVersionInfo is not null)
            {
                AppName = fileVersionInfo.ProductName;
                // The year comes from the clock when the view model is built, not from the build.
                AppCompany = $"Copyright {DateTime.Now.Year} {fileVersionInfo.CompanyName}. All rights reserved.";
            }

            var debugPath = _userSettings.DebugPath;
            if (debugPath is null)
            {
                // The default path is shown but not written back to the settings; it is stored
                // only when the user picks a folder.
                DebugPath = Path.Combine(VersionUtils.GetLocalAppDataFolder(), "logs");
            }
            else
            {
                DebugPath = debugPath;
            }

            CurrentVersion = currentVersionNumber;
            // These assignments go through the generated setters, so the matching On...Changed
            // hooks run, but their equality checks skip a write because each value came from the
            // same setting.
            AutoSaveReports = _userSettings.AutoSaveReports;
            AutoUpdateCheck = _userSettings.AutoUpdateCheck;
            ExportExcludeEmptyMetadataFields = _userSettings.ExportExcludeEmptyMetadataFields;
            ExportExcludeMembersFromMain = _userSettings.ExportExcludeMembersFromMain;
            ExportIncludeMetadata = _userSettings.ExportIncludeMetadata;
            ExportIncludeMembers = _userSettings.ExportIncludeMembers;
            ImproveExportPerformance = _userSettings.ImproveExportPerformance;
        }

        /// <summary>
        /// Each hook forwards a toggle change to the settings helper and writes only when the
        /// stored value differs.
        /// </summary>
        partial void OnAutoSaveReportsChanged(bool value)
        {
            if (_userSettings.AutoSaveReports != value)
                _userSettings.AutoSaveReports = value;
        }

        partial void OnAutoUpdateCheckChanged(bool value)
        {
            if (_userSettings.AutoUpdateCheck != value)
                _userSettings.AutoUpdateCheck = value;
        }

        partial void OnExportIncludeMetadataChanged(bool value)
        {
            if (_userSettings.ExportIncludeMetadata != value)
                _userSettings.ExportIncludeMetadata = value;
        }

        partial void OnExportExcludeEmptyMetadataFieldsChanged(bool value)
        {
            if (_userSettings.ExportExcludeEmptyMetadataFields != value)
                _userSettings.ExportExcludeEmptyMetadataFields = value;
        }

        partial void OnImproveExportPerformanceChanged(bool value)
        {
            if (_userSettings.ImproveExportPerformance != value)
                _userSettings.ImproveExportPerformance = value;
        }

        partial void OnExportIncludeMembersChanged(bool value)
        {
            if (_userSettings.ExportIncludeMembers != value)
                _userSettings.ExportIncludeMembers = value;
        }

        partial void OnExportExcludeMembersFromMainChanged(bool value)
        {
            if (_userSettings.ExportExcludeMembersFromMain != value)
                _userSettings.ExportExcludeMembersFromMain = value;
        }

        public string SupportStatusText
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return "N/A";

                // The value is end date minus now, so it is positive while days remain. For
                // example, 30 days left gives EXPIRING SOON, 10 days past gives RECENTLY EXPIRED,
                // and 50 days past gives EXPIRED.
                var daysSinceExpiration = (license.LicenseEndDate - DateTime.Now).TotalDays;
                // Bands: -45 or below, above -45 up to 0, above 0 up to 45, and above 45.
                if (daysSinceExpiration <= -45)
                    return "EXPIRED";
                else if (daysSinceExpiration <= 0)
                    return "RECENTLY EXPIRED";
                else if (daysSinceExpiration <= 45)
                    return "EXPIRING SOON";
                else
                    return "ACTIVE";
            }
        }

        /// <summary>
        /// Uses the same day bands as SupportStatusText, so each text has its own colour; Gray
        /// means no end date.
        /// </summary>
        public Brush SupportStatusBrush
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return Brushes.Gray;

                var daysSinceExpiration = (license.LicenseEndDate - DateTime.Now).TotalDays;
                if (daysSinceExpiration <= -45)
                    return Brushes.Red;
                else if (daysSinceExpiration <= 0)
                    return Brushes.OrangeRed;
                else if (daysSinceExpiration <= 45)
                    return Brushes.Orange;
                else
                    return Brushes.Green;
            }
        }

        public string DaysToExpiration
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return "0";

                // Rounded up. With 2.3 days left this shows 3; at 2.3 days past, Ceiling gives -2
                // and this shows 2.
                var days = Math.Ceiling((license.LicenseEndDate - DateTime.Now).TotalDays);
                // Only the size is returned; ExpirationStatus supplies "remaining" or "ago".
                if (days < 0)
                    return Math.Abs(days).ToString();

                return days.ToString();
            }
        }

        public string ExpirationStatus
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return "";
                // An end date exactly equal to now counts as "remaining".
                var isBeforeExpiration = (license.LicenseEndDate - DateTime.Now).TotalDays >= 0;
                return isBeforeExpiration ? "remaining" : "ago";
            }
        }

        public bool ShowRenewalOptions
        {
            get
            {
                var license = LicenseInfo;
                // Renewal options are shown only for Pro licenses that have an end date.
                if (!license.HaveLicenseEndData || license.Mode != LicenseInfo.LicenseMode.Pro)
                    return false;
                return true;
            }
        }

        public bool IsBeforeExpiration
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return false;
                var days = (license.LicenseEndDate - DateTime.Now).TotalDays;
                // True only for end dates strictly between now and 46 days ahead, so a fractional
                // 45.5 days counts here while SupportStatusText already reads ACTIVE.
                return days > 0 && days < 46;
            }
        }

        public bool IsWithin45DaysAfterExpiration
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return false;
                var days = (license.LicenseEndDate - DateTime.Now).TotalDays;
                // Matches the RECENTLY EXPIRED band, so it never overlaps IsBeforeExpiration or
                // IsAfter45DaysExpiration.
                return days <= 0 && days > -45;
            }
        }

        public bool IsAfter45DaysExpiration
        {
            get
            {
                var license = LicenseInfo;
                if (!license.HaveLicenseEndData)
                    return false;
                var days = (license.LicenseEndDate - DateTime.Now).TotalDays;
                // Matches the EXPIRED band.
                return days <= -45;
            }
        }

        /// <summary>
        /// The discount comes from the command parameter and is appended as given, while every
        /// license field is passed through EscapeDataString.
        /// </summary>
        [RelayCommand]
        void RenewWithDiscount(string discountPercent)
        {
            string url = $"https://vendor.example/renew.php?" +
                         $"license={Uri.EscapeDataString(LicenseInfo.License)}&" +
                         $"email={Uri.EscapeDataString(LicenseInfo.Email)}&" +
                         $"product={Uri.EscapeDataString("NTFS Permissions Auditor")}" +
                         $"&order={Uri.EscapeDataString(LicenseInfo.OrderNumber)}" +
                         $"&company={Uri.EscapeDataString(LicenseInfo.Company)}" +
                         $"&enddate={Uri.EscapeDataString(LicenseInfo.LicenseEndDate.ToString("yyyy-MM-dd"))}" +
                         $"&discount={discountPercent}";

            // With UseShellExecute set, the URL opens in the default browser instead of being run
            // as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Sends the same query as RenewWithDiscount but with no discount parameter.
        /// </summary>
        [RelayCommand]
        void RenewLicense()
        {
            string url = $"https://vendor.example/renew.php?" +
                         $"license={Uri.EscapeDataString(LicenseInfo.License)}&" +
                         $"email={Uri.EscapeDataString(LicenseInfo.Email)}&" +
                         $"product={Uri.EscapeDataString("NTFS Permissions Auditor")}" +
                         $"&order={Uri.EscapeDataString(LicenseInfo.OrderNumber)}" +
                         $"&company={Uri.EscapeDataString(LicenseInfo.Company)}" +
                         $"&enddate={Uri.EscapeDataString(LicenseInfo.LicenseEndDate.ToString("yyyy-MM-dd"))}";

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        [RelayCommand]
        void RegisterLicense(object owner)
        {
            // The command parameter must be a Window; any other object makes the cast throw.
            var result = _dialog.ShowRegisterLicenseDialog((Window)owner);
            if (result.DialogResult == DialogResult.Save)
            {
                // Every property that reads LicenseInfo is computed and sends no notification of
                // its own, so each one is raised here to refresh the bindings after a new license
                // is saved.
                OnRegisterNewLicense?.Invoke(null, new EventArgs());
                OnPropertyChanged("LicenseInfo");
                OnPropertyChanged("IsAfter45DaysExpiration");
                OnPropertyChanged("IsBeforeExpiration");
                OnPropertyChanged("IsWithin45DaysAfterExpiration");
                OnPropertyChanged("ShowRenewalOptions");
                OnPropertyChanged("ExpirationStatus");
                OnPropertyChanged("DaysToExpiration");
                OnPropertyChanged("SupportStatusText");
                OnPropertyChanged("SupportStatusBrush");
            }
        }

        /// <summary>
        /// Wraps the settings helper directly rather than a generated field. Changing it moves no
        /// stored credentials; MigrateCredentials does that.
        /// </summary>
        public bool StoreCredentialsInDatabase
        {
            // Reads the settings helper each time, so the UI sees the stored value.
            get => _userSettings.StoreCredentialsInDatabase;
            set
            {
                if (_userSettings.StoreCredentialsInDatabase != value)
                {
                    _userSettings.StoreCredentialsInDatabase = value;
                    // Raised only when the value actually changes.
                    OnPropertyChanged(nameof(StoreCredentialsInDatabase));
                }
            }
        }

        /// <summary>
        /// The direction follows the current StoreCredentialsInDatabase value: true pulls from
        /// Credential Manager into encrypted database rows, and false pushes database rows into
        /// Credential Manager.
        /// </summary>
        [RelayCommand]
        private void MigrateCredentials(object owner)
        {
            try
            {
                var confirmResult = _dialog.ShowYesNoQuestionDialog(
                    (Window)owner,
                    "Migrate Credentials",
                    $"This will migrate all credentials to {(StoreCredentialsInDatabase ? "database storage" : "Windows Credential Manager")}. Continue?",
                    positiveLabel: "Yes", negativeLabel: "No");

                // Any answer other than Yes stops before anything is read or changed.
                if (confirmResult.DialogResult != DialogResult.Yes)
                    return;

                MigrateResult = "In progress...";
                // Include loads each profile's Credential row, so the null checks below reflect
                // the database.
                var profiles = _db.Profiles.Include(p => p.Credential).ToList();
                int migratedCount = 0;
                var movedToDatabase = new List<int>();

                foreach (var profile in profiles)
                {
                    // Profiles that do not use credentials are left as they are and are not
                    // counted.
                    if (!profile.UseCredentials)
                        continue;

                    if (StoreCredentialsInDatabase)
                    {
                        // Get from Windows Credential Manager
                        var cred = CredentialManager.GetCredentials($"ADPermissionsReporter:{profile.Id}");
                        if (cred != null)
                        {
                            // A fresh key is made on every migration, and the credentials are
                            // encrypted with it.
                            profile.CredentialsKey = Guid.NewGuid().ToString("N");
                            var encrypted = CredentialsHelper.EncryptCredentials(cred.UserName, cred.Password, profile.CredentialsKey);

                            // An existing row is overwritten in place; otherwise a new row is
                            // added for the profile.
                            if (profile.Credential != null)
                            {
                                profile.Credential.EncryptedData = encrypted;
                            }
                            else
                            {
                                _db.ProfileCredentials.Add(new ProfileCredential
                                {
                                    ProfileId = profile.Id,
                                    EncryptedData = encrypted
                                });
                            }

                            // Removed from Credential Manager once the database save below succeeds
                            movedToDatabase.Add(profile.Id);
                            // Counted only when a credential was found and re-encrypted.
                            migratedCount++;
                        }
                    }
                    else // Store in Credential Manager
                    {
                        // Both the row and the key are needed to decrypt; a profile missing either
                        // is skipped.
                        if (profile.Credential != null && !string.IsNullOrEmpty(profile.CredentialsKey))
                        {
                            var (username, password) = CredentialsHelper.DecryptCredentials(profile.Credential.EncryptedData, profile.CredentialsKey);
                            var cred = new NetworkCredential(username, password);
                            CredentialManager.SaveCredentials($"ADPermissionsReporter:{profile.Id}", cred);

                            // Clear database storage
                            _db.ProfileCredentials.Remove(profile.Credential);
                            profile.CredentialsKey = null;
                            migratedCount++;
                        }
                    }
                }

                // One save commits every profile change together. In the Credential Manager
                // direction, entries were already written before this point, so a failure here
                // leaves them there while the database rows remain.
                _db.SaveChanges();
                // Entries are removed only after the save succeeds, so a failed save leaves the
                // original credentials in Credential Manager.
                foreach (var profileId in movedToDatabase)
                {
                    CredentialManager.RemoveCredentials($"ADPermissionsReporter:{profileId}");
                }
                // Called only after both stores reflect the new location.
                _userSettings.OnCredentialStorageChanged();
                MigrateResult = $"Successfully migrated credentials for {migratedCount} profiles.";
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to migrate credentials");
                MigrateResult = "Failed to migrate credentials.\n\nError: " + ex.Message;
            }
        }

        #region Debug

        /// <summary>
        /// Reflects NLog's global logging state and raises no change notification of its own.
        /// </summary>
        public bool EnableDebug
        {
            get { return NLog.LogManager.IsLoggingEnabled(); }
            set
            {
                if (value == true)
                {
                    // The configuration is rebuilt on every enable, so it always uses the current
                    // DebugPath.
                    SetupLogging();

                    LogManager.ResumeLogging();
                }
                else
                {
                    LogManager.SuspendLogging();
                }
            }
        }

        /// <summary>
        /// Replaces the whole NLog configuration with two file targets under DebugPath.
        /// </summary>
        private void SetupLogging()
        {
            LoggingConfiguration config = new LoggingConfiguration();

            var logfile = new FileTarget("logfile")
            {
                FileName = Path.Combine(DebugPath, $"${{shortdate}}_${{level}}.txt"),
                Layout = "${date}|${level:uppercase=true}|${message} ${exception:format=@}|${logger}|${all-event-properties}"
            };

            var msLogFile = new FileTarget("msLogfile")
            {
                FileName = Path.Combine(DebugPath, $"${{shortdate}}_MS_${{level}}.txt"),
                Layout = "${date}|${level:uppercase=true}|${message} ${exception:format=@}|${logger}|${all-event-properties}"
            };

            // The final flag stops Microsoft.* events once they reach msLogFile, so this rule must
            // be added before the catch-all rule or those events would go to both files.
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, msLogFile, "Microsoft.*", true);
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logfile, "*");

            // Assigning the configuration applies the new targets to loggers that are already in
            // use.
            LogManager.Configuration = config;
        }

        [RelayCommand]
        void BrowseDebugPath()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Where to store log files",
                InitialDirectory = DebugPath,
            };

            // ShowDialog returns a nullable bool, so cancelling or closing gives false or null and
            // leaves the path unchanged.
            if (dialog.ShowDialog() == true)
            {
                UpdateDebugPath(dialog.FolderName);
                // Rebuilt so that new log files go to the chosen folder right away.
                SetupLogging();
            }
        }

        private void UpdateDebugPath(string newPath)
        {
            // Persisted here as well as shown, which differs from the default path the constructor
            // sets.
            _userSettings.DebugPath = newPath;
            DebugPath = newPath;
        }
        #endregion

        [RelayCommand]
        private void ForceCheckForUpdates(object owner)
        {
            // Shown at once and replaced by the outcome. If the response deserializes to null, it
            // stays as it is.
            ForceUpdateCheckResult = "Checking...";

            try
            {
                // Sends the current version, the persistent user ID and whether the license is
                // Pro.
                var responseGit = VersionUtils.SendRequest(CurrentVersion, UserID, _license.GetLicenseInfo().Mode == LicenseInfo.LicenseMode.Pro);
                NewVersionInfo newVersion = JsonSerializer.Deserialize<NewVersionInfo>(responseGit);

                if (newVersion is not null)
                {
                    // A version string that cannot be parsed throws, and the catch block below
                    // reports it.
                    var newVersionNumber = new Version(newVersion.Version);
                    var currentVersionNumber = new Version(VersionUtils.GetCurrentVersionNumber());
                    if (newVersionNumber > currentVersionNumber)
                    {
                        // The build date must match yyyyMMdd exactly, or parsing throws.
                        var buildDate = DateTime.ParseExact(newVersion.BuildDate, "yyyyMMdd", CultureInfo.InvariantCulture);
                        // Don't show update if license expired
                        var showUpdateInfo = true;
                        var license = _license.GetLicenseInfo();
                        // Only Pro licenses with an end date are checked. For example, a build
                        // dated after that end date gets the expiry message, and no dialog is
                        // shown.
                        if (license.HaveLicenseEndData && (license.Mode == LicenseInfo.LicenseMode.Pro) && buildDate > license.LicenseEndDate)
                        {
                            showUpdateInfo = false;
                            ForceUpdateCheckResult = "Your update subscription expired on " + license.LicenseEndDate.ToShortDateString() + ". This version was released after your subscription ended. Renew your subscription to access this update and receive future updates.";
                        }
                        if (showUpdateInfo)
                        {
                            ForceUpdateCheckResult = "";
                            // The "as" cast gives null for a non-Window owner instead of throwing.
                            _dialog.ShowUpdateDialog(owner as Window, newVersion);
                        }
                    }
                    else
                    {
                        ForceUpdateCheckResult = "You're up to date!";
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Check for updates failed!");
                // Any failure in the request, parsing or dialog is logged and shown as the result
                // text.
                ForceUpdateCheckResult = $"Error: {ex.Message}";
            }

        }
    }
}
