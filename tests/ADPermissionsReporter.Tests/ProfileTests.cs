/*
 * Drives ProfileViewModel as the profile screen would, saving through SaveProfileCommand. It
 * checks the result through HomeViewModel's list and through a second database context on the same
 * file. One test follows a profile with credentials from save to reopen to a cancelled edit. The
 * other walks the validation checks in the order they are reached, fixing each in turn so the next
 * one fires.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using ADPermissionsReporter.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace ADPermissionsReporter.Tests;

public class ProfileTests
{
    [Fact]
    public void SavedProfileIsListedWithEntryPointsAndReopensWithItsUser()
    {
        using var program = new TestProgram();
        // Credentials are set to be kept in the database before saving, and the listed profile is
        // then expected to carry one.
        program.Get<UserSettingsHelper>().StoreCredentialsInDatabase = true;
        var editor = program.Get<ProfileViewModel>();
        editor.SelectedProfile = new Profile { Name = "Corp", DomainName = "corp.local" };
        editor.SelectedProfile.EntryPoints.Add(new AuditEntryPoint { ObjectPath = "OU=Sales,DC=corp,DC=local", DisplayName = "Sales", Type = AuditEntryPointType.OrganizationalUnit });
        editor.UseCredentials = true;
        editor.Username = @"CORP\auditor";
        editor.SetPassword("secret");
        int savedId = 0;
        // The saved event is where the test learns the new profile's id.
        editor.OnProfileSaved += (_, e) => savedId = e.NewProfileId;

        editor.SaveProfileCommand.Execute(null);

        Assert.Null(editor.ValidationMessage);
        Assert.True(savedId > 0);
        var home = program.Get<HomeViewModel>();
        // Refreshing with the id makes that profile the selected one, which is read back below.
        home.RefreshProfileList(savedId);
        var listed = home.SelectedProfile!;
        Assert.Equal("Corp", listed.Name);
        Assert.Equal("Sales", Assert.Single(listed.EntryPoints).DisplayName);
        Assert.NotNull(listed.Credential);

        var reopened = program.Get<ProfileViewModel>();
        reopened.SelectedProfile = listed;
        Assert.True(reopened.UseCredentials);
        Assert.Equal(@"CORP\auditor", reopened.Username);
        // The password itself is not shown on reopening; only the fact that one is stored.
        Assert.True(reopened.HasExistingPassword);

        // Cancelled edits are undone and not stored by a later save.
        listed.Name = "Renamed";
        listed.EntryPoints.Clear();
        listed.EntryPoints.Add(new AuditEntryPoint { ProfileId = savedId, ObjectPath = "OU=IT,DC=corp,DC=local", DisplayName = "IT" });
        reopened.CancelCommand.Execute(null);
        // Writing a setting stores to the database after the cancel, and the stored profile read
        // next must still hold the original name and entry point.
        program.Get<UserSettingsHelper>().LastUsedProfileId = savedId;
        // A separate context reads the file directly, so it sees what was stored rather than the
        // program's objects in memory.
        using var db = program.NewContext();
        var stored = db.Profiles.Include(p => p.EntryPoints).Single();
        Assert.Equal("Corp", stored.Name);
        Assert.Equal("Sales", Assert.Single(stored.EntryPoints).DisplayName);
        Assert.Equal("Corp", listed.Name);
        Assert.Equal("Sales", Assert.Single(listed.EntryPoints).DisplayName);
    }

    [Fact]
    public void InvalidProfilesAreRefusedAndNotSaved()
    {
        using var program = new TestProgram();
        var editor = program.Get<ProfileViewModel>();

        editor.SelectedProfile = new Profile { DomainName = "corp.local" };
        editor.SaveProfileCommand.Execute(null);
        Assert.Equal("Profile name is required", editor.ValidationMessage);

        editor.SelectedProfile.Name = "Custom";
        editor.SelectedDomain = "Custom...";
        editor.SelectedProfile.CustomServer = "dc1.corp.local";
        // 70000 is above the highest TCP port, 65535, so this save fails only once the name check
        // has passed.
        editor.SelectedProfile.CustomPort = "70000";
        editor.SaveProfileCommand.Execute(null);
        Assert.Equal("Invalid port number", editor.ValidationMessage);

        editor.SelectedProfile.CustomPort = "636";
        editor.UseCredentials = true;
        editor.SaveProfileCommand.Execute(null);
        Assert.Equal("Username is required when using credentials", editor.ValidationMessage);

        editor.Username = @"CORP\auditor";
        editor.SaveProfileCommand.Execute(null);
        // Only the password check is left, and its message ties it to the profile being new.
        Assert.Equal("Password is required for new profile", editor.ValidationMessage);

        using var db = program.NewContext();
        // None of the refused saves wrote a row.
        Assert.Empty(db.Profiles);
    }
}
