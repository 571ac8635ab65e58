/*
 * Version and environment helpers: they read the running assembly's file version, choose the
 * update-server address, find a per-user data folder and post a version check to the server.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

namespace ADPermissionsReporter.Utils
{
    public static class VersionUtils
    {
        /// <summary>
        /// Environment variable that points the program at another update server.
        /// </summary>
        public const string UpdateServerUrlVariable = "ADPR_UPDATE_SERVER_URL";
        public const string DefaultUpdateServerUrl = "https://updates.example/get_version.php";

        /// <summary>
        /// A non-empty environment variable wins; when it is unset or empty, the default constant
        /// is used.
        /// </summary>
        public static string UpdateServerUrl => Environment.GetEnvironmentVariable(UpdateServerUrlVariable) is { Length: > 0 } url ? url : DefaultUpdateServerUrl;

        public static string GetCurrentVersionNumber()
        {
            // Reads the version resource from the executing assembly's file on disk.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion!;
        }

        public static FileVersionInfo GetCurrentVersionInfo()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        }

        public static DateTime GetApplicationBuildDate()
        {
            return new(2025, 5, 7);
        }

        public static string GetLocalAppDataFolder()
        {
            string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SyveRio\\ADPermissionsReporter");
            // CreateDirectory makes any missing folders in the path and does nothing when they
            // already exist, so repeated calls are harmless.
            _ = Directory.CreateDirectory(localAppData);
            return localAppData;
        }

        public static string SendRequest(string version, string userId, bool isPro)
        {
            string appCode = "ADPR";
            string url = UpdateServerUrl;
            using (WebClient client = new())
            {
                NameValueCollection data = new()
                    {
                        { "app", appCode },
                        { "version", version },
                        { "user", userId },
                        { "isPro", isPro ? "1" : "0" }
                    };
                // UploadValues sends the fields as a form-encoded POST. Network and HTTP errors
                // propagate as exceptions, and the reply bytes are decoded as UTF-8.
                var response = client.UploadValues(url, data);
                return System.Text.Encoding.UTF8.GetString(response);
            }
        }
    }
}
