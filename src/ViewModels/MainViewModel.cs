/*
 * Runs the main window. At startup it migrates the SQLite database, creates the fixed Home,
 * Settings and History view models, then opens profile and report tabs on demand. Each tab is a
 * view model tagged with an integer id and kept in ViewModelList, and ActiveVM points at the one
 * on screen. New and removed tabs are announced to the window through OnNewTab and OnRemoveTab.
 * Closing the active tab falls back to LastUsedViewModelId or to Home. License state read through
 * LicenseHelper sets the title, decides whether Pro-only actions from child view models may go
 * ahead, and decides whether a background update check runs; that check can offer a newer
 * installer that is downloaded and run silently before the app exits.
 */
using ADPermissionsReporter.Dialogs;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ADPermissionsReporter.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ADPermissionsReporter.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Migrated in the constructor before anything else uses it; UserID also reads it and may
        /// write to it.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly IDialogFacade _dialog;
        private readonly ILogger<MainViewModel> _log;
        /// <summary>
        /// Source of LicenseInfo for CheckLicense and of the register calls behind the license
        /// commands.
        /// </summary>
        private readonly LicenseHelper _license;
        /// <summary>
        /// Only AutoUpdateCheck is read here, to decide whether CheckForUpdates starts its thread.
        /// </summary>
        private readonly UserSettingsHelper _settings;

        [ObservableProperty]
        public partial bool IsLoading { get; set; }

        [ObservableProperty]
        public partial ViewModelBaseWithId ActiveVM { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<ViewModelBaseWithId> ViewModelList { get; set; }

        [ObservableProperty]
        public partial string ProVersionOnlyMessage { get; set; }

        /// <summary>
        /// When true the Pro-only notice is shown, with ProVersionOnlyMessage as its text;
        /// OnProVersionOnly sets it and CloseProVersionOnly or a saved license registration clears
        /// it.
        /// </summary>
        [ObservableProperty]
        public partial bool ProVersionOnly { get; set; }

        [ObservableProperty]
        public partial List<FreeVsProFeature> FreeVSProList { get; set; }

        private const string UpgradeToProURL = "https://syverio.com/adpermissionsreporter/?utm_source=adpr&utm_medium=pro_only_dialog&utm_campaign=app_link";

        // License
        [ObservableProperty]
        public partial bool NoLicenseData { get; set; }

        [ObservableProperty]
        public partial string ExpiredMessage { get; set; }

        /// <summary>
        /// The attribute makes RegisterLicenseCommand re-query HaveLiceseKeys whenever the key text
        /// changes, so the button enables as soon as any text is typed.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RegisterLicenseCommand))]
        public partial string LicenseKey { get; set; }

        [ObservableProperty]
        public partial bool MainFormLoaded { get; set; }

        [ObservableProperty]
        public partial string UpdateVersion { get; set; }

        [ObservableProperty]
        public partial string UpdateChangelog { get; set; }

        [ObservableProperty]
        public partial bool UpdateAvailable { get; set; }

        [ObservableProperty]
        public partial bool IsInstalling { get; set; }

        [ObservableProperty]
        public partial int Progress { get; set; }

        [ObservableProperty]
        public partial string SpecialDealMessage { get; set; }

        [ObservableProperty]
        public partial string SpecialDealUrlText { get; set; }

        /// <summary>
        /// Starts true; InstallUpdate turns it off for the length of a download, and only a failed
        /// download turns it back on.
        /// </summary>
        [ObservableProperty]
        public partial bool CanInstall { get; set; } = true;

        /// <summary>
        /// Collapsed at the start of each CheckLicense call; shown again for Free licenses or when
        /// the update response reports a special deal.
        /// </summary>
        [ObservableProperty]
        public partial Visibility SpecialDealVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Copied from the last LicenseInfo that had data; it keeps its enum default until
        /// CheckLicense first finds license data.
        /// </summary>
        private LicenseInfo.LicenseMode currentLicenseMode;
        /// <summary>
        /// Replaced in the constructor by the running version; it must parse as System.Version,
        /// since CheckForUpdatesStartup compares it with the server's version.
        /// </summary>
        private string CurrentVersion = "0.0.0.0";
        private string AppName = "AD Permissions Reporter";
        [ObservableProperty]
        public partial string AppTitle { get; set; } = "AD Permissions Reporter by SyveRio.com";
        private string trialSignUpURL = "https://syverio.com/trial.php?utm_source=adpr&utm_medium=pro_only_dialog&utm_campaign=app_link";
        [ObservableProperty]
        public partial string TrialSignUpURLShort { get; set; } = "https://syverio.com/trial.php";
        public string SpecialDealURL { get; set; }

        /// <summary>
        /// The ids of the three fixed tabs come from the view models themselves, so this class only
        /// records them and looks them up.
        /// </summary>
        private int HomeViewModelId;
        private int SettingsViewModelId;
        private int HistoryViewModelId;
        /// <summary>
        /// Counter for profile tabs, raised before each use, so the first profile tab gets 101.
        /// </summary>
        private int profileViewModelId = 100;
        /// <summary>
        /// Counter for report tabs, raised before each use, so the first report tab gets 401.
        /// </summary>
        private int reportViewModelId = 400;
        /// <summary>
        /// Id of the tab that was active before the last switch; -1 means none yet. CloseTab uses
        /// it only while that tab is still in ViewModelList.
        /// </summary>
        private int LastUsedViewModelId = -1;

        /// <summary>
        /// CanExecute test for RegisterLicenseCommand: any non-empty key counts, and no format
        /// check is made here.
        /// </summary>
        private bool HaveLiceseKeys()
        {
            return !string.IsNullOrEmpty(LicenseKey);
        }

        /// <summary>
        /// Anonymous per-installation id sent with update checks. The first read creates a GUID in
        /// "N" form (32 hex digits, no dashes) and saves it as a UserSetting. Every later read
        /// returns the stored value.
        /// </summary>
        private string UserID
        {
            get
            {
                var userID = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.UserID);
                if (userID == null)
                {
                    string userIDGuid = Guid.NewGuid().ToString("N");
                    _db.UserSettings.Add(new UserSetting()
                    {
                        Id = UserSetting.Option.UserID,
                        Value = userIDGuid
                    });
                    // Saved at once, so the same id comes back on later reads and after a restart.
                    _db.SaveChanges();

                    return userIDGuid;
                }

                return userID.Value;
            }
        }

        /// <summary>
        /// Raised with a null sender; the subscriber is expected to build the tab button and put it
        /// in NewTabEventArgs.MenuText, which CreateNewTabButton returns.
        /// </summary>
        public event EventHandler<NewTabEventArgs> OnNewTab;
        public event EventHandler<RemoveTabEventArgs> OnRemoveTab;


        public MainViewModel(ILogger<MainViewModel> logger, SQLiteDbContext dbContext, LicenseHelper license, IDialogFacade dialogFacade, UserSettingsHelper userSettings)
        {
            CurrentVersion = VersionUtils.GetCurrentVersionNumber();
            _log = logger;
            _db = dbContext;
            _license = license;
            _dialog = dialogFacade;
            _settings = userSettings;

            // Order matters: the database must be migrated before any child view model is
            // resolved, and the fixed tabs must exist before ActiveVM is set and before the
            // license check.
            _log.LogDebug("Starting " + AppName + " " + CurrentVersion);

            _log.LogDebug("Prepare to migrate DB...");
            _log.LogDebug("DB connection string:" + _db.Database.GetDbConnection().ConnectionString);
            try
            {
                // A failed migration is logged and rethrown, so the view model is never built
                // against an unmigrated database.
                _db?.Database.Migrate();
            }
            catch (System.Exception ex)
            {
                _log.LogError(ex, "DB migration failed!");
                throw;
            }
            _log.LogDebug("Migrate DB done!");


            ViewModelList = new ObservableCollection<ViewModelBaseWithId>();

            // Child view models are resolved from the global service provider, not injected; their
            // ViewModelId values become the fixed tab ids.
            HomeViewModel homeVM = App.ServiceProvider.GetRequiredService<HomeViewModel>();
            HomeViewModelId = homeVM.ViewModelId;
            homeVM.ProVersionOnly += OnProVersionOnly;
            ViewModelList.Add(homeVM);

            SettingsViewModel settingsVM = App.ServiceProvider.GetRequiredService<SettingsViewModel>();
            SettingsViewModelId = settingsVM.ViewModelId;
            ViewModelList.Add(settingsVM);
            // Lets the Settings tab trigger a fresh CheckLicense after a license is registered
            // there.
            settingsVM.OnRegisterNewLicense += SettingsVM_OnRegisterNewLicense;
            settingsVM.ProVersionOnly += OnProVersionOnly;

            HistoryViewModel historyVM = App.ServiceProvider.GetRequiredService<HistoryViewModel>();
            HistoryViewModelId = historyVM.ViewModelId;
            ViewModelList.Add(historyVM);

            // Home is the starting tab; LastUsedViewModelId stays -1 until the first switch.
            ActiveVM = ViewModelList.FirstOrDefault(x => x.ViewModelId == HomeViewModelId);

            // The update check runs only when some license data exists, expired included, because
            // CheckLicense returns false only when there is none.
            if (CheckLicense())
            {
                CheckForUpdates();
            }
        }

        [RelayCommand]
        private void GetTrialLicense()
        {
            try
            {
                // UseShellExecute opens the URL in the default browser; a failure is only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = trialSignUpURL,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to open trial form.");
            }
        }

        [RelayCommand]
        private void UpgradeToPro()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = UpgradeToProURL,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to open Pro upgrade form.");
            }
        }

        [RelayCommand]
        private void CloseProVersionOnly()
        {
            ProVersionOnly = false;
        }

        [RelayCommand]
        private void RegisterNewLicense(object owner)
        {
            // The owner must be a Window, or the cast throws. Only a Save result re-reads the
            // license and hides the Pro-only notice.
            var dialog = _dialog.ShowRegisterLicenseDialog((System.Windows.Window)owner);
            if (dialog.DialogResult == DialogResult.Save)
            {
                CheckLicense();
                ProVersionOnly = false;
            }
        }

        [RelayCommand]
        private void GoToSpecialDeal()
        {
            // SpecialDealURL is set by CheckLicense for Free licenses or by the update response;
            // when it is empty the click does nothing.
            if (!string.IsNullOrEmpty(SpecialDealURL))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = SpecialDealURL,
                    UseShellExecute = true
                });
            }
        }

        [RelayCommand(CanExecute = nameof(HaveLiceseKeys))]
        private void RegisterLicense()
        {
            // When registration fails, ExpiredMessage reads "Failed!" alone, or, say, "Failed!
            // Invalid key" when the result has a message. CheckLicense runs in both cases to
            // refresh the state.
            var result = _license.RegisterLicense(LicenseKey);
            if (!result.Ok)
            {
                ExpiredMessage = "Failed!" + (!string.IsNullOrEmpty(result.Message) ? " " + result.Message : "");
            }

            CheckLicense();
        }

        [RelayCommand]
        private void RegisterFree()
        {
            var result = _license.RegisterFree();
            if (!result.Ok)
            {
                ExpiredMessage = "Failed!" + (!string.IsNullOrEmpty(result.Message) ? " " + result.Message : "");
            }

            CheckLicense();
        }

        /// <summary>
        /// Turns stored license info into UI state and returns false only when there is no license
        /// data. With no data it leaves currentLicenseMode and the title as they were. Trial and
        /// Expired put the expiry date, in the current culture's short format, into the title.
        /// Expired also asks for a new key through NoLicenseData and ExpiredMessage. Free shows the
        /// trial banner. Pro and any other mode just get the plain title.
        /// </summary>
        private bool CheckLicense()
        {
            // Collapsed first so that leaving Free mode hides a banner left from an earlier call.
            SpecialDealVisibility = Visibility.Collapsed;

            _log.LogDebug("CheckLicense");
            LicenseInfo licenseInfo = _license.GetLicenseInfo();
            if (!licenseInfo.HaveLicenseData)
            {
                NoLicenseData = true;
                return false; // don't show welcome
            }
            currentLicenseMode = licenseInfo.Mode;
            _log.LogDebug("currentLicenseMode = " + currentLicenseMode.ToString());
            _log.LogDebug("License = " + licenseInfo.License);
            if (licenseInfo.Mode == LicenseInfo.LicenseMode.Trial || licenseInfo.Mode == LicenseInfo.LicenseMode.Expired)
            {
                AppTitle = AppName + " " + licenseInfo.Mode.ToString() + " (Expires: " + licenseInfo.LicenseEndDate.ToShortDateString() + ") " + CurrentVersion + " by SyveRio.com";
                if (licenseInfo.Mode == LicenseInfo.LicenseMode.Expired)
                {
                    NoLicenseData = true;
                    ExpiredMessage = "Your current license has expired on " + licenseInfo.LicenseEndDate.ToShortDateString();
                }
                else
                {
                    NoLicenseData = false;
                }
            }
            else
            {
                if (licenseInfo.Mode == LicenseInfo.LicenseMode.Free)
                {
                    SpecialDealVisibility = Visibility.Visible;
                    SpecialDealMessage = "Try Pro features - ";
                    SpecialDealUrlText = "Request a Trial key";
                    SpecialDealURL = "https://syverio.com/trial.php?utm_source=ad_pr_app&utm_medium=banner_in_app&utm_campaign=banner_promo";
                }

                NoLicenseData = false;
                AppTitle = AppName + " " + licenseInfo.Mode.ToString() + " " + CurrentVersion + " by SyveRio.com";
            }

            return true;
        }

        /// <summary>
        /// Handler that view models raise before a Pro-only action; the answer goes back through
        /// the event args. Pro and Trial always continue. Any other mode continues only when the
        /// caller merely wants to know it is the free version, with IsFreeVersion set; otherwise
        /// the action is blocked and the caller's message is shown in the notice.
        /// </summary>
        private void OnProVersionOnly(object sender, ProOnlyEventArgs e)
        {
            // Cleared on every call so a message from an earlier refusal does not stay behind when
            // this call lets the action continue.
            ProVersionOnlyMessage = string.Empty;
            if (currentLicenseMode == LicenseInfo.LicenseMode.Pro || currentLicenseMode == LicenseInfo.LicenseMode.Trial)
            {
                _log.LogDebug("Is Pro/Trial");
                e.CanContinue = true;
                return;
            }

            _log.LogDebug("Is Free");
            if (e.CheckIsFreeVersion)
            {
                e.IsFreeVersion = true;
                e.CanContinue = true;
                return;
            }

            e.CanContinue = false;
            ProVersionOnlyMessage = e.ProOnlyMessage;
            ProVersionOnly = true;
        }

        private void SettingsVM_OnRegisterNewLicense(object sender, EventArgs e)
        {
            CheckLicense();
        }

        #region Updates

        [RelayCommand]
        private void CloseUpdate()
        {
            UpdateAvailable = false;
        }

        [RelayCommand]
        private void InstallUpdate()
        {
            // Disables the install button before the download starts so a second click cannot
            // start a second download.
            CanInstall = false;
            IsInstalling = true;
            string installerExe = "ADPermissionsReporter_" + UpdateVersion + ".exe";
            string fileURL = "https://www.syverio.com/download/" + installerExe;
            Uri installerDownloadUrl = new Uri(fileURL);
            string installerTempPath = Path.Combine(Path.GetTempPath(), installerExe);

            WebClient webClient = new WebClient();

            webClient.DownloadProgressChanged += OnDownloadProgressChanged;
            webClient.DownloadFileCompleted += OnDownloadComplete;
            // The temp path is also passed as the user state, and OnDownloadComplete reads it back
            // from e.UserState to know which file to run.
            webClient.DownloadFileAsync(installerDownloadUrl, installerTempPath, installerTempPath);
        }

        /// <summary>
        /// Runs when the download ends. It first detaches both handlers and disposes the WebClient.
        /// On an error it restores the install buttons and shows the message. Otherwise it starts
        /// the downloaded installer with the "/S" argument and shuts the app down with exit code 1.
        /// </summary>
        private void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            WebClient webClient = (WebClient)sender;

            webClient.DownloadProgressChanged -= OnDownloadProgressChanged;
            webClient.DownloadFileCompleted -= OnDownloadComplete;
            webClient.Dispose();

            if (e.Error != null)
            {
                _log.LogError(e.Error, "Failed to download the update");
                CanInstall = true;
                IsInstalling = false;
                System.Windows.MessageBox.Show($"Error downloading update: {e.Error.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (e.Cancelled)
            {
                Application.Current.Shutdown(1);
            }

            Process.Start(new ProcessStartInfo((string)e.UserState, "/S") { CreateNoWindow = true });

            Application.Current.Shutdown(1);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs 0 to 100 and is passed straight to the bound progress value.
            Progress = e.ProgressPercentage;
        }

        /// <summary>
        /// Does nothing when auto-check is off in user settings. It uses a background thread, so an
        /// open check does not keep the process alive at exit.
        /// </summary>
        private void CheckForUpdates()
        {
            if (_settings.AutoUpdateCheck)
            {
                Thread thread = new Thread(CheckForUpdatesStartup);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void CheckForUpdatesStartup()
        {
            // A null result means the request or the parsing failed (already logged), and nothing
            // changes.
            var vInfo = GetVersionUpdates();
            if (vInfo != null)
            {
                Thread.Sleep(3000); // avoid race condition
                Version newVersion = new Version(vInfo.Version);
                Version currentVersion = new Version(CurrentVersion);

                if (newVersion > currentVersion)
                {
                    UpdateVersion = vInfo.Version;
                    // Each changelog entry becomes a bullet line; ["Fix A", "Add B"] gives "- Fix
                    // A" and "- Add B" on two lines.
                    UpdateChangelog = "- " + string.Join(Environment.NewLine + "- ", vInfo.Changelog);
                    UpdateAvailable = true;
                }

                // Only the non-empty deal fields replace what CheckLicense set, so an empty field
                // in the response keeps the built-in text or URL.
                if (vInfo.HaveSpecialDeal)
                {
                    if (!string.IsNullOrEmpty(vInfo.SpecialDealMessage))
                    {
                        SpecialDealMessage = vInfo.SpecialDealMessage;
                    }
                    if (!string.IsNullOrEmpty(vInfo.SpecialDealUrlText))
                    {
                        SpecialDealUrlText = vInfo.SpecialDealUrlText;
                    }
                    if (!string.IsNullOrEmpty(vInfo.SpecialDealURL))
                    {
                        SpecialDealURL = vInfo.SpecialDealURL;
                    }

                    SpecialDealVisibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Sends the current version, the installation id and whether the license is Pro (Trial
        /// counts as not Pro), then maps the JSON reply onto NewVersionInfo. Any exception from the
        /// request or the parsing is logged and gives null.
        /// </summary>
        private NewVersionInfo GetVersionUpdates()
        {
            NewVersionInfo result = null;

            try
            {
                string jsonResult = VersionUtils.SendRequest(CurrentVersion, UserID, currentLicenseMode == LicenseInfo.LicenseMode.Pro);
                result = JsonSerializer.Deserialize<NewVersionInfo>(jsonResult);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Check for updates failed!");
            }

            return result;
        }

        #endregion Updates

        /// <summary>
        /// Loads a generated report.
        /// </summary>
        /// <param name="reportId"></param>
        public async void LoadReport(int reportId)
        {
            // The 50 ms await returns control to the dispatcher so the loading indicator can show
            // before the slower work starts.
            IsLoading = true;

            await Task.Delay(50);
            try
            {
                // Each report tab takes the next id in the report range, and the previous tab is
                // remembered so closing this one returns there.
                reportViewModelId++;
                ReportViewModel reportVM = App.ServiceProvider.GetRequiredService<ReportViewModel>();
                reportVM.ViewModelId = reportViewModelId;
                reportVM.ProVersionOnly += OnProVersionOnly;
                LastUsedViewModelId = ActiveVM.ViewModelId;
                ViewModelList.Add(reportVM);

                // Load the report to get profile name for button text
                var reportData = await Report.LoadAsync(reportId, "");
                // Tab text is the profile name, or "Report" when the report has no profile,
                // followed by the creation time in brackets in yyyy-MM-dd HH:mm form.
                reportVM.MenuTextBlock = CreateNewTabButton(reportViewModelId, $"{reportData.Profile?.Name ?? "Report"} [{reportData.ReportCreatedDT:yyyy-MM-dd HH:mm}]", ButtonTypes.GenerateReport);

                // Load the existing report
                await reportVM.LoadReportAsync(reportId);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $"Failed to load report ID {reportId}");
                // Any failure, whether resolving, reading the report or loading it into the tab,
                // is logged and shown in a message box; IsLoading is cleared either way.
                System.Windows.MessageBox.Show($"Error loading report: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Creates a new profile/tab.
        /// </summary>
        public async void NewProfile()
        {
            IsLoading = true;

            await Task.Delay(50);
            profileViewModelId++;

            ProfileViewModel profileVM = App.ServiceProvider.GetRequiredService<ProfileViewModel>();
            profileVM.ViewModelId = profileViewModelId;
            // A fresh Profile gives the editor an empty profile to fill in.
            profileVM.SelectedProfile = new Profile();
            // When the profile is saved, ProfileVM_OnProfileSaved closes this tab and refreshes
            // Home.
            profileVM.OnProfileSaved += ProfileVM_OnProfileSaved;
            profileVM.ProVersionOnly += OnProVersionOnly;
            LastUsedViewModelId = ActiveVM.ViewModelId;
            ViewModelList.Add(profileVM);
            CreateNewTabButton(profileViewModelId, "New profile", ButtonTypes.Profile);
            IsLoading = false;


        }

        /// <summary>
        /// Returns to Home, removes the editing tab by the id the event carries, then refreshes
        /// Home's profile list, selecting the saved profile when its NewProfileId is positive.
        /// </summary>
        private void ProfileVM_OnProfileSaved(object sender, RemoveTabEventArgs e)
        {
            OpenHome();
            CloseTab(e.ActionViewModelId);
            if (e.NewProfileId > 0 && ViewModelList.FirstOrDefault(x => x.ViewModelId == HomeViewModelId) is HomeViewModel homeVM)
            {
                homeVM.RefreshProfileList(e.NewProfileId);
            }
        }

        /// <summary>
        /// Modifies an existing profile.
        /// </summary>
        /// <param name="profile"></param>
        public async void EditProfile(Profile profile)
        {
            IsLoading = true;

            await Task.Delay(50);
            profileViewModelId++;

            ProfileViewModel profileVM = App.ServiceProvider.GetRequiredService<ProfileViewModel>();
            profileVM.ViewModelId = profileViewModelId;
            // The editor gets the same Profile instance that was passed in, not a copy; CloseTab's
            // DiscardChanges call is what undoes unsaved edits.
            profileVM.SelectedProfile = profile;
            profileVM.OnProfileSaved += ProfileVM_OnProfileSaved;
            profileVM.ProVersionOnly += OnProVersionOnly;
            LastUsedViewModelId = ActiveVM.ViewModelId;
            ViewModelList.Add(profileVM);
            CreateNewTabButton(profileViewModelId, "Edit profile", ButtonTypes.Profile);
            IsLoading = false;
        }

        /// <summary>
        /// Clones an existing profile to edit/save as new.
        /// </summary>
        /// <param name="profile"></param>
        public async void CloneProfile(Profile profile)
        {
            IsLoading = true;

            await Task.Delay(50);
            // The settings are copied field by field and Id is left at its default. Entry points
            // are rebuilt as new AuditEntryPoint objects, so edits to the clone's list do not
            // touch the source profile's entries.
            Profile cloned = new Profile
            {
                DomainName = profile.DomainName,
                CustomServer = profile.CustomServer,
                CustomPort = profile.CustomPort,
                UseCredentials = profile.UseCredentials,
                CustomLdapFilter = profile.CustomLdapFilter,
                GroupSimilarPermissions = profile.GroupSimilarPermissions,
                ScanTarget = profile.ScanTarget,
                ScanDepth = profile.ScanDepth,
                ScanEntireDomain = profile.ScanEntireDomain,
                GetDisplayNames = profile.GetDisplayNames,
                GetPrimaryMembers = profile.GetPrimaryMembers,
                GetNestedMembers = profile.GetNestedMembers,
                GetDirectMembers = profile.GetDirectMembers,
                GetAccountIsDisabled = profile.GetAccountIsDisabled,
                EntryPoints = new ObservableCollection<AuditEntryPoint>(profile.EntryPoints.Select(e => new AuditEntryPoint
                {
                    ObjectPath = e.ObjectPath,
                    DisplayName = e.DisplayName,
                    Type = e.Type,
                    Added = e.Added
                }))
            };
            // For example "Domain audit" becomes "Domain audit - clone".
            cloned.Name = profile.Name + " - clone";

            profileViewModelId++;

            ProfileViewModel profileVM = App.ServiceProvider.GetRequiredService<ProfileViewModel>();
            profileVM.ViewModelId = profileViewModelId;
            profileVM.SelectedProfile = cloned;
            profileVM.OnProfileSaved += ProfileVM_OnProfileSaved;
            profileVM.ProVersionOnly += OnProVersionOnly;
            LastUsedViewModelId = ActiveVM.ViewModelId;
            ViewModelList.Add(profileVM);
            CreateNewTabButton(profileViewModelId, "Clone profile", ButtonTypes.Profile);
            IsLoading = false;
        }

        /// <summary>
        /// Creates a new tab selector button on the Main form top menu.
        /// </summary>
        /// <param name="viewModelId"></param>
        /// <param name="tabName"></param>
        /// <param name="buttonType"></param>
        /// <returns></returns>
        private TextBlock CreateNewTabButton(int viewModelId, string tabName, ButtonTypes buttonType)
        {
            NewTabEventArgs newTabArgs = new NewTabEventArgs();
            newTabArgs.ViewModelId = viewModelId;
            newTabArgs.TabName = tabName;
            newTabArgs.ButtonType = buttonType;
            // The sender is null, and the button built by the handler comes back through MenuText;
            // with no handler, whatever MenuText already held is returned.
            OnNewTab?.Invoke(null, newTabArgs);

            return newTabArgs.MenuText;
        }

        [RelayCommand]
        private void OpenHome()
        {
            // The switch is async void and is not awaited, so the Home button is checked before
            // ActiveVM actually changes.
            SwitchActiveActionsAsync(HomeViewModelId);
            var mainWindow = App.ServiceProvider.GetRequiredService<MainWindow>();
            if (mainWindow != null && mainWindow.HomeBtn != null)
            {
                mainWindow.HomeBtn.IsChecked = true;
            }
        }

        [RelayCommand]
        private void OpenSettings()
        {
            SwitchActiveActionsAsync(SettingsViewModelId);
        }

        /// <summary>
        /// Opens the Settings tab on the Export settings panel.
        /// </summary>
        public void OpenExportSettings()
        {
            // Switches straight to Settings without the loading delay and sets the settings tab
            // index before ActiveVM changes; when Settings is already active, the index is left as
            // it is.
            if (ActiveVM.ViewModelId != SettingsViewModelId)
            {
                var VMItem = ViewModelList.FirstOrDefault(x => x.ViewModelId == SettingsViewModelId);
                if (VMItem != null)
                {
                    LastUsedViewModelId = ActiveVM.ViewModelId;
                    (VMItem as SettingsViewModel).SelectedTabIndex = 2;
                    ActiveVM = VMItem;
                }
            }
        }

        [RelayCommand]
        private void OpenHistory()
        {
            SwitchActiveActionsAsync(HistoryViewModelId);
        }

        [RelayCommand]
        private async void SwitchActiveActionsAsync(int id)
        {
            if (ActiveVM.ViewModelId != id)
            {
                IsLoading = true;
                await Task.Delay(50);
            }

            try
            {
                // Checked again after the await because ActiveVM may have changed during the
                // delay; an id not in ViewModelList leaves the active tab unchanged.
                if (ActiveVM.ViewModelId != id)
                {
                    var VMItem = ViewModelList.FirstOrDefault(x => x.ViewModelId == id);
                    if (VMItem != null)
                    {
                        LastUsedViewModelId = ActiveVM.ViewModelId;
                        ActiveVM = VMItem;
                    }
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        #region Close Tabs

        [RelayCommand]
        private void CloseTab(int id)
        {
            // remove active view?
            bool isCurrentTab = ActiveVM.ViewModelId == id;

            ViewModelBaseWithId VMForRemove = ViewModelList.FirstOrDefault(x => x.ViewModelId == id);
            // A profile tab closed without saving leaves the stored profile as it was.
            if (VMForRemove is ProfileViewModel profileVM && profileVM.DiscardChanges()
                && ViewModelList.FirstOrDefault(x => x.ViewModelId == HomeViewModelId) is HomeViewModel homeVM)
            {
                // Home's list is reloaded so it shows the stored profile again, keeping the
                // current selection, or 0 when nothing is selected.
                homeVM.RefreshProfileList(homeVM.SelectedProfile?.Id ?? 0);
            }
            ViewModelList.Remove(VMForRemove);
            VMForRemove = null;

            // The window is told the id so it can remove that tab's button.
            OnRemoveTab?.Invoke(null, new RemoveTabEventArgs()
            {
                ActionViewModelId = id
            });

            if (isCurrentTab)
            {
                // Falls back to Home when the previous tab has itself been closed. For example:
                // from Home open profile 101, then close 101, and LastUsedViewModelId is Home's
                // id, so Home is shown.
                int switchToId = ViewModelList.Any(x => x.ViewModelId == LastUsedViewModelId) ? LastUsedViewModelId : HomeViewModelId;
                SwitchActiveActionsAsync(switchToId); // set last or home tab

                if (switchToId == HomeViewModelId)
                {
                    // Only the return to Home updates the window's button state here; a return to
                    // another tab leaves the buttons as they are.
                    CheckHomeButton();
                }
            }
        }

        private void CheckHomeButton()
        {
            // Same lookup as OpenHome: the window comes from the service provider and the button
            // is set only when both exist.
            var mainWindow = App.ServiceProvider.GetRequiredService<MainWindow>();
            if (mainWindow != null && mainWindow.HomeBtn != null)
            {
                mainWindow.HomeBtn.IsChecked = true;
            }
        }

        #endregion Close Tabs

        /// <summary>
        /// Opens a live report tab named after the profile and starts generating it. A null
        /// SelectedReport marks the tab as a live run, not a stored report.
        /// </summary>
        public async void GenerateReport(Profile profile)
        {
            IsLoading = true;

            await Task.Delay(50);
            try
            {
                reportViewModelId++;

                ReportViewModel liveReportVM = App.ServiceProvider.GetRequiredService<ReportViewModel>();
                liveReportVM.ViewModelId = reportViewModelId;
                liveReportVM.ProVersionOnly += OnProVersionOnly;
                liveReportVM.SelectedReport = null;
                LastUsedViewModelId = ActiveVM.ViewModelId;
                ViewModelList.Add(liveReportVM);
                liveReportVM.MenuTextBlock = CreateNewTabButton(reportViewModelId, profile.Name, ButtonTypes.GenerateReport);

                // The tab and its button already exist before generation starts, and IsLoading is
                // cleared as soon as this call returns.
                liveReportVM.GenerateReport(profile);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
