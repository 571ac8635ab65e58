/*
 * Stores application settings as one text value per UserSetting.Option key in the SQLite context,
 * and exposes each as a typed property whose getter reads the row and whose setter writes it back
 * at once. When the row is missing or empty, a getter returns that setting's own default, so a new
 * database behaves as if the defaults were stored. The SMTP password is kept out of the database,
 * in the system credential store under a fixed target name. GetEmailSettings gathers the SMTP
 * properties into one EmailSettings object. Changing the credential-storage flag raises
 * CredentialStorageChanged.
 */
using AdysTech.CredentialManager;

using ADPermissionsReporter.Database;
using ADPermissionsReporter.Models;

using Microsoft.Extensions.Logging;

using System.Net;

using static ADPermissionsReporter.Utils.EmailHelper;

namespace ADPermissionsReporter.Utils
{
    public class UserSettingsHelper
    {
        #region Members
        /// <summary>
        /// Every property access goes through this context, so each get or set is its own database
        /// round trip; the group-empty flag is the only value held in memory.
        /// </summary>
        private readonly SQLiteDbContext _db;
        private readonly ILogger<UserSettingsHelper> _log;

        /// <summary>
        /// Raised from the StoreCredentialsInDatabase setter after the new value has been saved,
        /// and by any direct call to OnCredentialStorageChanged.
        /// </summary>
        public event EventHandler? CredentialStorageChanged;

        public virtual void OnCredentialStorageChanged()
        {
            CredentialStorageChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool StoreCredentialsInDatabase
        {
            get
            {
                var value = ReadValue(UserSetting.Option.StoreCredentialsInDatabase);
                // Stored as bool.ToString text ("True"/"False"); bool.Parse accepts either letter
                // case but throws on any other non-empty text, and a missing row reads as false.
                return !string.IsNullOrEmpty(value) ? bool.Parse(value) : false;
            }
            set
            {
                WriteValue(UserSetting.Option.StoreCredentialsInDatabase, value.ToString());
                // Fires even when the new value equals the old one, because the two are never
                // compared.
                OnCredentialStorageChanged();
            }
        }

        public int LastUsedProfileId
        {
            get
            {
                var value = ReadValue(UserSetting.Option.LastUsedProfileId);
                // An unset value gives 0; a non-numeric stored string makes Convert.ToInt32 throw
                // rather than fall back to 0.
                return (!string.IsNullOrEmpty(value) ? Convert.ToInt32(value) : 0);
            }
            set
            {
                WriteValue(UserSetting.Option.LastUsedProfileId, value.ToString());
            }
        }

        public bool AutoSaveReports
        {
            get
            {
                var value = ReadValue(UserSetting.Option.AutoSaveToDB);
                // Defaults to true when unset, so auto-saving is on for a new database.
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : true);
            }
            set
            {
                WriteValue(UserSetting.Option.AutoSaveToDB, value.ToString());
            }
        }

        /// <summary>
        /// Reads the database once and reuses that result until the GetGroupEmptyStatus setter
        /// clears the cache; a row changed directly through the context or by another instance is
        /// not seen here.
        /// </summary>
        public bool GetGroupEmptyStatusCached
        {
            get
            {
                if (!_groupEmptyStatusCached.HasValue)
                {
                    _groupEmptyStatusCached = GetGroupEmptyStatus;
                }
                return _groupEmptyStatusCached.Value;
            }
        }

        public bool GetGroupEmptyStatus
        {
            get
            {
                var value = ReadValue(UserSetting.Option.GetGroupEmptyStatus);
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : false);
            }
            set
            {
                WriteValue(UserSetting.Option.GetGroupEmptyStatus, value.ToString());
                // Clearing the cache makes the next GetGroupEmptyStatusCached read fetch this new
                // value.
                _groupEmptyStatusCached = null;
            }
        }
        /// <summary>
        /// Backing field for GetGroupEmptyStatusCached; null means the setting has not been read
        /// yet.
        /// </summary>
        bool? _groupEmptyStatusCached;

        public bool AutoUpdateCheck
        {
            get
            {
                var value = ReadValue(UserSetting.Option.AutoCheckForUpdates);
                // Stored as "1"/"0" rather than "True"/"False": any non-empty value other than "1"
                // reads as false, and an unset value reads as true.
                return (!string.IsNullOrEmpty(value) ? value == "1" : true);
            }
            set
            {
                WriteValue(UserSetting.Option.AutoCheckForUpdates, value ? "1" : "0");
            }
        }

        public bool ExportExcludeEmptyMetadataFields
        {
            get
            {
                var value = ReadValue(UserSetting.Option.ExportExcludeEmptyMetadataFields);
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : true);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportExcludeEmptyMetadataFields, value.ToString());
            }
        }

        public bool ExportExcludeMembersFromMain
        {
            get
            {
                var value = ReadValue(UserSetting.Option.ExportExcludeMembersFromMain);
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : false);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportExcludeMembersFromMain, value.ToString());
            }
        }

        public bool ExportIncludeMetadata
        {
            get
            {
                var value = ReadValue(UserSetting.Option.ExportIncludeMetadata);
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : true);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportIncludeMetadata, value.ToString());
            }
        }

        public bool ExportIncludeMembers
        {
            get
            {
                var value = ReadValue(UserSetting.Option.ExportIncludeMembers);
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : true);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportIncludeMembers, value.ToString());
            }
        }

        public bool ImproveExportPerformance
        {
            get
            {
                var value = ReadValue(UserSetting.Option.ImproveExportPerformance);
                return (!string.IsNullOrEmpty(value) ? bool.Parse(value) : false);
            }
            set
            {
                WriteValue(UserSetting.Option.ImproveExportPerformance, value.ToString());
            }
        }

        /// <summary>
        /// Kept and returned as raw text; this helper neither parses nor checks its format.
        /// </summary>
        public string? ExportColumnSettings
        {
            get
            {
                return ReadValue(UserSetting.Option.ExportColumnSettings);
            }
            set
            {
                WriteValue(UserSetting.Option.ExportColumnSettings, value!);
            }
        }

        public string? DebugPath
        {
            get { return ReadValue(UserSetting.Option.DebugPath); }
            set { WriteValue(UserSetting.Option.DebugPath, value!); }
        }


        public string? CustomEmailBodyText
        {
            get { return ReadValue(UserSetting.Option.CustomEmailBodyText); }
            set { WriteValue(UserSetting.Option.CustomEmailBodyText, value!); }
        }
        public string? SMTPServer
        {
            get { return ReadValue(UserSetting.Option.SMTPServerName); }
            set { WriteValue(UserSetting.Option.SMTPServerName, value!); }
        }
        public string? SMTPServerPort
        {
            get { return ReadValue(UserSetting.Option.SMTPServerPort); }
            set { WriteValue(UserSetting.Option.SMTPServerPort, value!); }
        }
        public string? SMTPEmailFrom
        {
            get { return ReadValue(UserSetting.Option.SMTPEmailFrom); }
            set { WriteValue(UserSetting.Option.SMTPEmailFrom, value!); }
        }
        public string? SMTPDefaultEmailRecipient
        {
            get { return ReadValue(UserSetting.Option.SMTPDefaultEmail); }
            set { WriteValue(UserSetting.Option.SMTPDefaultEmail, value!); }
        }

        public bool SMTPServerUseSSL
        {
            get
            {
                var value = ReadValue(UserSetting.Option.SMTPUseSSL);
                // Uses the same "1"/"0" encoding as AutoUpdateCheck, but an unset value reads as
                // false.
                return (!string.IsNullOrEmpty(value) ? value == "1" : false);
            }
            set { WriteValue(UserSetting.Option.SMTPUseSSL, value ? "1" : "0"); }
        }

        public bool HaveValidEmailSettings()
        {
            // Requires server, port and sender address to be non-empty. The port is not checked
            // for being numeric here, and user name and password are not required.
            return !(string.IsNullOrEmpty(SMTPServer) || string.IsNullOrEmpty(SMTPServerPort) || string.IsNullOrEmpty(SMTPEmailFrom));
        }

        public string? SMTPUserName
        {
            get { return ReadValue(UserSetting.Option.SMTPUserName); }
            set { WriteValue(UserSetting.Option.SMTPUserName, value!); }
        }

        public string? SMTPUserPass
        {
            get
            {
                // A missing credential-store entry reads as an empty string rather than null.
                var credential = CredentialManager.GetCredentials("ADPermissionsReporter:SMTP", CredentialType.Generic);
                return credential is not null ? credential.Password : string.Empty;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // The saved credential pairs the password with the current SMTPUserName, so
                    // the user name must be set first or the credential keeps the old one.
                    NetworkCredential newCredential = new NetworkCredential(SMTPUserName, value);
                    _ = CredentialManager.SaveCredentials("ADPermissionsReporter:SMTP", newCredential, CredentialType.Generic, false);
                }
                else
                {
                    // special case where we want to delete the password
                    try
                    {
                        // A failed removal is logged and not rethrown, so clearing the password
                        // never throws to the caller.
                        _ = CredentialManager.RemoveCredentials("ADPermissionsReporter:SMTP", CredentialType.Generic);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Failed to delete SMTP password");
                    }
                }
            }
        }
        #endregion Members

        /// <summary>
        /// The context given here serves every later read and write.
        /// </summary>
        public UserSettingsHelper(ILogger<UserSettingsHelper> log, SQLiteDbContext dbContext)
        {
            _log = log;
            _db = dbContext;
        }

        public EmailSettings GetEmailSettings()
        {
            var emailSettings = new EmailSettings();
            // Each SMTP property is read in turn. If one throws, the error is logged and the
            // partly filled object is still returned, with the later fields left at their
            // defaults.
            try
            {
                emailSettings.SMTPAddress = SMTPServer;
                // An unset or non-numeric port leaves Port at its default.
                if (int.TryParse(SMTPServerPort, out var port)) emailSettings.Port = port;
                emailSettings.SSL = SMTPServerUseSSL;
                emailSettings.Username = SMTPUserName;
                // Comes from the credential store rather than the database, so a credential-store
                // error also lands in the catch below.
                emailSettings.Password = SMTPUserPass;
                emailSettings.FromEmail = SMTPEmailFrom;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Unexpected error while reading email settings.");
            }
            return emailSettings;
        }
        private void WriteValue(UserSetting.Option key, string value)
        {
            // Insert-or-update keyed by the Option: a missing row is added, an existing one is
            // changed, and either way the change is saved at once.
            UserSetting? setting = _db.UserSettings.FirstOrDefault(x => x.Id == key);
            if (setting is null)
            {
                _db.UserSettings.Add(new UserSetting { Id = key, Value = value });
                _ = _db.SaveChanges();
            }
            else
            {
                setting.Value = value;
                _ = _db.SaveChanges();
            }
        }

        private string? ReadValue(UserSetting.Option key)
        {
            // Returns null when no row exists; the typed getters treat null and empty alike and
            // apply their own defaults.
            UserSetting? setting = _db.UserSettings.FirstOrDefault(x => x.Id == key);
            return setting?.Value;
        }
        /// <summary>
        /// A fourteen-digit timestamp with the year first, so strings in this format sort in the
        /// same order as the times they stand for.
        /// </summary>
        public const string DTFormat = @"yyyyMMddHHmmss";
    }
}
