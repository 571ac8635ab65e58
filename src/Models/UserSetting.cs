/*
 * Stores one program setting as a row keyed by its Option number, so each option has at most one
 * stored value. Value keeps the setting as text that its reader turns back into its own type. The
 * licence code, for example, keeps JSON here under LicenseData and rewrites that same row on each
 * registration.
 */
using System.ComponentModel.DataAnnotations;

namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// One stored setting; the numbers of Option are stored, so they must not change.
    /// </summary>
    public class UserSetting
    {
        public enum Option
        {
            UserID = 1,
            StoreCredentialsInDatabase = 2,
            LastUsedProfileId = 3,
            AutoSaveToDB = 4,
            GetGroupEmptyStatus = 5,
            AutoCheckForUpdates = 6,
            ExportExcludeEmptyMetadataFields = 7,
            ExportExcludeMembersFromMain = 8,
            ExportIncludeMetadata = 9,
            ExportIncludeMembers = 10,
            ImproveExportPerformance = 11,
            ExportColumnSettings = 12,
            DebugPath = 13,
            CustomEmailBodyText = 14,
            SMTPServerName = 15,
            SMTPServerPort = 16,
            SMTPEmailFrom = 17,
            SMTPDefaultEmail = 18,
            SMTPUseSSL = 19,
            SMTPUserName = 20,
            LicenseData = 21
        }

        [Key]
        public Option Id { get; set; }
        public string? Value { get; set; }
    }
}
