/*
 * Shows a new version's number and change list, and on Install downloads the matching installer
 * into the temp folder, reporting progress through Progress. When the download finishes, the
 * installer is started silently and the application shuts down. A failed download re-enables
 * installing and shows the error. VersionInfo is write-only; it fills the display texts, and
 * Install later uses VersionText to build the file name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ADPermissionsReporter.Models;

namespace ADPermissionsReporter.Dialogs
{
    public class UpdateDialogViewModel : DialogViewModelBase
    {
        bool _canInstall = true;

        private int _progress;

        private bool _isInstalling;
        private string _versionText;
        private string _changeText;

        public NewVersionInfo VersionInfo
        {
            set
            {
                // Each new version info resets the installing flag.
                IsInstalling = false;
                if (value != null)
                {
                    VersionText = value.Version;
                    // Example: changelog entries "Fix A" and "Fix B" become "- Fix A", a newline,
                    // then "- Fix B".
                    ChangeText = "- " + string.Join(Environment.NewLine + "- ", value.Changelog);
                }
                else
                {
                    VersionText = string.Empty;
                    ChangeText = string.Empty;
                }
            }
        }

        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public bool CanInstall
        {
            get => _canInstall;
            set => SetProperty(ref _canInstall, value);
        }

        public bool IsInstalling
        {
            get => _isInstalling;
            set => SetProperty(ref _isInstalling, value);
        }

        public string VersionText
        {
            get => _versionText;
            set => SetProperty(ref _versionText, value);
        }

        public string ChangeText
        {
            get => _changeText;
            set => SetProperty(ref _changeText, value);
        }

        public ICommand InstallCmd { get; private set; }

        public UpdateDialogViewModel(ILogger<UpdateDialogViewModel> logger)
            : base(logger)
        {
            InstallCmd = new RelayCommand(Install, () => !IsInstalling);
        }

        private void Install()
        {
            CanInstall = false;
            IsInstalling = true;
            // A VersionText of V yields "ADPermissionsReporter_V.exe", which is used for both the
            // download name and the temp file.
            var installer = "ADPermissionsReporter_" + VersionText + ".exe";
            var source = new Uri("https://syverio.com/download/" + installer);
            string destination = Path.Combine(Path.GetTempPath(), installer);

            var client = new WebClient();
            client.DownloadProgressChanged += OnDownloadProgressChanged;
            client.DownloadFileCompleted += OnDownloadComplete;
            // The destination is also passed as user state, so the completion handler knows which
            // file to start.
            client.DownloadFileAsync(source, destination, destination);
        }

        private void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            // Whatever the outcome, the handlers are detached and the client disposed here, since
            // each Install creates a new client.
            var client = (WebClient)sender;
            client.DownloadProgressChanged -= OnDownloadProgressChanged;
            client.DownloadFileCompleted -= OnDownloadComplete;
            client.Dispose();

            if (e.Error != null)
            {
                _log.LogError(e.Error, "Failed to download the update");
                CanInstall = true;
                IsInstalling = false;
                MessageBox.Show($"Error downloading update: {e.Error.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (e.Cancelled)
                Application.Current.Shutdown(1);

            // start process
            ProcessStartInfo setupInfo = new((string)e.UserState, "/S")
            {
                CreateNoWindow = true
            };
            // The installer runs with the "/S" argument and no window, and the application then
            // exits with code 1.
            Process.Start(setupInfo);

            Application.Current.Shutdown(1);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Raised during the download with a percentage from 0 to 100.
            Progress = e.ProgressPercentage;
        }
    }
}
