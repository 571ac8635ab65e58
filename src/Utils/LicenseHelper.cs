/*
 * Reads the licence that the LicenseData setting holds as JSON, and replaces that setting whenever
 * the licence server accepts a registration. GetLicenseInfo works purely from the stored copy and
 * derives the flags and the expired mode on every call. A registration sends one form post and
 * only stores what a successful answer carries. Failures of any kind come back as a
 * RegistrationResult rather than an exception.
 */
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Specialized;
using System.Net;
using System.Text.Json;

namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// Registers licences with the vendor's licence server and reads the licence it granted.
    /// </summary>
    public class LicenseHelper
    {
        public class RegistrationResult
        {
            public bool Ok { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// The licence server's answer to a registration; on Ok it carries the licence granted.
        /// </summary>
        private class ServerResponse
        {
            public bool Ok { get; set; }
            public string? Message { get; set; }
            public LicenseInfo? License { get; set; }
        }

        /// <summary>
        /// Environment variable that points the program at another licence server.
        /// </summary>
        public const string ServerUrlVariable = "ADPR_LICENSE_SERVER_URL";
        public const string DefaultServerUrl = "https://vendor.example/license.php";

        private readonly ILogger<LicenseHelper> _log;
        private readonly SQLiteDbContext _db;

        public LicenseHelper(ILogger<LicenseHelper> logger, SQLiteDbContext db)
        {
            _log = logger;
            _db = db;
        }

        /// <summary>
        /// An unset or empty variable falls back to the default, since the pattern only matches a
        /// string longer than zero.
        /// </summary>
        public static string ServerUrl => Environment.GetEnvironmentVariable(ServerUrlVariable) is { Length: > 0 } url ? url : DefaultServerUrl;

        public LicenseInfo GetLicenseInfo()
        {
            var stored = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LicenseData)?.Value;
            LicenseInfo? info = null;
            // Unreadable JSON is logged and then treated the same as having no stored licence.
            try
            {
                info = string.IsNullOrEmpty(stored) ? null : JsonSerializer.Deserialize<LicenseInfo>(stored);
            }
            catch (JsonException ex)
            {
                _log.LogError(ex, "Stored licence data could not be read.");
            }
            // A fresh LicenseInfo has Mode Free, the enum's first value, and HaveLicenseData
            // false.
            if (info is null)
                return new LicenseInfo();

            info.HaveLicenseData = true;
            // A default DateTime stands for a licence with no end date.
            info.HaveLicenseEndData = info.LicenseEndDate != default;
            // Only a trial turns into Expired, and only in the returned copy; a Pro licence past
            // its end date keeps its mode, and the stored data is never rewritten here.
            if (info.Mode == LicenseInfo.LicenseMode.Trial && info.HaveLicenseEndData && info.LicenseEndDate < DateTime.Now)
                info.Mode = LicenseInfo.LicenseMode.Expired;
            return info;
        }

        public RegistrationResult RegisterLicense(string key)
        {
            return Register("register", key);
        }

        public RegistrationResult RegisterFree()
        {
            // The free registration sends an empty key with its own action.
            return Register("free", string.Empty);
        }

        private RegistrationResult Register(string action, string key)
        {
            try
            {
                using WebClient client = new();
                NameValueCollection data = new()
                {
                    { "app", "ADPR" },
                    { "action", action },
                    { "key", key }
                };
                // UploadValues posts the collection as form fields and blocks until the server
                // answers.
                var body = System.Text.Encoding.UTF8.GetString(client.UploadValues(ServerUrl, data));
                var response = JsonSerializer.Deserialize<ServerResponse>(body);
                // A reply without Ok or without a licence counts as refused, and the server's
                // message is passed on when it sent one.
                if (response is null || !response.Ok || response.License is null)
                    return new RegistrationResult { Ok = false, Message = response?.Message ?? string.Empty };

                // The licence is serialized again, so what is stored is exactly what
                // GetLicenseInfo later reads.
                Store(JsonSerializer.Serialize(response.License));
                return new RegistrationResult { Ok = true, Message = response.Message ?? string.Empty };
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Licence registration failed.");
                return new RegistrationResult { Ok = false, Message = ex.Message };
            }
        }

        private void Store(string licenseData)
        {
            var setting = _db.UserSettings.FirstOrDefault(x => x.Id == UserSetting.Option.LicenseData);
            if (setting is null)
                _db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.LicenseData, Value = licenseData });
            else
                setting.Value = licenseData;
            // SaveChanges writes either the new row or the changed value.
            _db.SaveChanges();
        }
    }
}
