/*
 * Lets the user enter a license key and allows a positive close only once LicenseHelper accepts
 * it. A rejected key stays on screen with FailedMessage explaining why.
 */
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace ADPermissionsReporter.Dialogs
{
    public partial class RegisterLicenseDialogViewModel : DialogViewModelBase
    {
        private readonly LicenseHelper _license;

        [ObservableProperty]
        private string? licenseKey;

        private string _failedMessage;
        public string FailedMessage
        {
            get => _failedMessage;
            set => SetProperty(ref _failedMessage, value);
        }

        public RegisterLicenseDialogViewModel(ILogger<DialogViewModelBase> logger, LicenseHelper licenseHelper)
            : base(logger)
        {
            _license = licenseHelper;
        }

        #region Data
        public override bool SaveData(object owner)
        {
            // A null or empty key returns false without any message, so Save simply does nothing.
            if (!string.IsNullOrEmpty(LicenseKey))
            {
                var result = _license.RegisterLicense(LicenseKey);
                if (!result.Ok)
                {
                    // For a returned message of "Expired" this reads "Failed! Expired"; with no
                    // message it is just "Failed!".
                    FailedMessage = "Failed!" + (!string.IsNullOrEmpty(result.Message) ? " " + result.Message : "");
                }
                return result.Ok;
            }
            return false;
        }
        #endregion
    }
}
