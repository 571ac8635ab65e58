/*
 * Checks that settings changed through SettingsViewModel reach the database and that
 * CredentialsHelper's encryption round-trips with the same key and fails with another. It also
 * checks that the debug setting switches NLog file output on and off. The logging test sits in a
 * collection with parallel runs turned off, since NLog's configuration is shared by the whole
 * process.
 */
using ADPermissionsReporter.Utils;
using ADPermissionsReporter.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Security.Cryptography;
using Xunit;

namespace ADPermissionsReporter.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsChangedOnTheScreenAreStored()
    {
        using var program = new TestProgram();
        var settings = program.Get<SettingsViewModel>();

        settings.AutoSaveReports = false;
        settings.AutoUpdateCheck = false;
        settings.ExportIncludeMetadata = false;
        settings.ExportExcludeEmptyMetadataFields = false;
        settings.ImproveExportPerformance = true;
        settings.ExportIncludeMembers = false;
        settings.ExportExcludeMembersFromMain = true;
        settings.StoreCredentialsInDatabase = true;

        using var db = program.NewContext();
        // A fresh helper on a separate context reads the values back from the file, so they must
        // have been stored rather than only held by the view model.
        var stored = new UserSettingsHelper(NullLogger<UserSettingsHelper>.Instance, db);
        Assert.False(stored.AutoSaveReports);
        Assert.False(stored.AutoUpdateCheck);
        Assert.False(stored.ExportIncludeMetadata);
        Assert.False(stored.ExportExcludeEmptyMetadataFields);
        Assert.True(stored.ImproveExportPerformance);
        Assert.False(stored.ExportIncludeMembers);
        Assert.True(stored.ExportExcludeMembersFromMain);
        Assert.True(stored.StoreCredentialsInDatabase);
    }

    [Fact]
    public void CredentialsComeBackOnlyWithTheirKey()
    {
        // A random 32-character hex key for each run.
        string key = Guid.NewGuid().ToString("N");
        string data = CredentialsHelper.EncryptCredentials(@"CORP\admin", "p@ss, word", key);

        // The username must not appear as plain text in the encrypted result.
        Assert.DoesNotContain("admin", data);
        // A password with a comma and a space comes back intact with the matching key.
        Assert.Equal((@"CORP\admin", "p@ss, word"), CredentialsHelper.DecryptCredentials(data, key));
        // Any CryptographicException subtype passes, so the exact error for a wrong key is left
        // open.
        Assert.ThrowsAny<CryptographicException>(() => CredentialsHelper.DecryptCredentials(data, Guid.NewGuid().ToString("N")));
        // This passes only if the call does not throw for the matching pair and key.
        CredentialsHelper.ValidateDecryption(@"CORP\admin", "p@ss, word", key);
    }
}

/// <summary>
/// Tests in this collection run one at a time.
/// </summary>
[CollectionDefinition(nameof(LoggingCollection), DisableParallelization = true)]
public class LoggingCollection
{
}

[Collection(nameof(LoggingCollection))]
public class DebugLoggingTests
{
    [Fact]
    public void DebugSettingTurnsFileLoggingOnAndOff()
    {
        using var program = new TestProgram();
        var settings = program.Get<SettingsViewModel>();
        var log = program.Get<ILogger<DebugLoggingTests>>();
        string folder = Directory.CreateTempSubdirectory("adpr-logs").FullName;
        try
        {
            Assert.False(settings.EnableDebug);
            settings.DebugPath = folder;

            settings.EnableDebug = true;
            log.LogInformation("first message");
            // Flushing makes NLog write buffered messages before the file is read.
            NLog.LogManager.Flush();
            string logFile = Assert.Single(Directory.GetFiles(folder));
            Assert.Contains("first message", File.ReadAllText(logFile));

            settings.EnableDebug = false;
            log.LogInformation("second message");
            NLog.LogManager.Flush();
            // The same file must not gain the message logged after debug was turned off.
            Assert.DoesNotContain("second message", File.ReadAllText(logFile));
        }
        finally
        {
            // Clearing the configuration stops logging to the folder before it is deleted and
            // keeps this setup out of later tests.
            NLog.LogManager.Configuration = null;
            Directory.Delete(folder, true);
        }
    }
}
