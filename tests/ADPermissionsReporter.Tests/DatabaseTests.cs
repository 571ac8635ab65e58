/*
 * Checks that the test database has every migration applied and that UserSettingsHelper gives
 * defaults for settings never written, stores each change in the UserSettings table as soon as it
 * is set, and returns the stored values when a second helper reads them back.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace ADPermissionsReporter.Tests;

public class DatabaseTests
{
    [Fact]
    public void MigrationCreatesTheDatabaseAndSettingsReadBack()
    {
        using var program = new TestProgram();
        // No pending migrations means the schema was fully up to date when the test program
        // created the database.
        Assert.Empty(program.Db.Database.GetPendingMigrations());

        var settings = program.Get<UserSettingsHelper>();
        // Defaults for rows that were never written.
        Assert.True(settings.AutoSaveReports);
        Assert.True(settings.AutoUpdateCheck);
        Assert.False(settings.StoreCredentialsInDatabase);
        Assert.Equal(0, settings.LastUsedProfileId);
        Assert.Null(settings.DebugPath);

        settings.AutoSaveReports = false;
        settings.AutoUpdateCheck = false;
        settings.LastUsedProfileId = 7;
        settings.DebugPath = "/tmp/logs";

        using var db = program.NewContext();
        // Boolean settings are stored as the strings 0 and 1 in the row's Value.
        Assert.Equal("0", db.UserSettings.Single(s => s.Id == UserSetting.Option.AutoCheckForUpdates).Value);
        // A new helper built over the context from NewContext shows that the values come from
        // stored rows rather than from the first helper's state.
        var reread = new UserSettingsHelper(NullLogger<UserSettingsHelper>.Instance, db);
        Assert.False(reread.AutoSaveReports);
        Assert.False(reread.AutoUpdateCheck);
        Assert.Equal(7, reread.LastUsedProfileId);
        Assert.Equal("/tmp/logs", reread.DebugPath);

        // The setter writes at once: the same context then reads 1 with no explicit save in the
        // test.
        reread.AutoUpdateCheck = true;
        Assert.Equal("1", db.UserSettings.Single(s => s.Id == UserSetting.Option.AutoCheckForUpdates).Value);
    }
}
