/*
 * Checks HistoryViewModel against reports saved in the test database. The history tree must group
 * reports under their profiles, newest first. The delete methods must remove a report's objects,
 * permissions, principals and group memberships without touching other reports. Profiles are saved
 * first so they have ids, then reports holding MockDataGenerator's tree are stored with
 * Report.SaveAsync.
 */
using ADPermissionsReporter.Core;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.ViewModels;
using Xunit;

namespace ADPermissionsReporter.Tests;

public class HistoryTests
{
    private static async Task<Report> SaveReport(TestProgram program, Profile profile, DateTime created)
    {
        // Both the navigation property and ProfileId are set, so the report points at the profile
        // that was already saved.
        var report = new Report { Profile = profile, ProfileId = profile.Id, ReportCreatedDT = created };
        await report.SaveAsync(program.Db, [MockDataGenerator.CreateMockRootObject(report, "DC=corp,DC=local")]);
        return report;
    }

    private static (Profile, Profile) SaveProfiles(TestProgram program)
    {
        var alpha = new Profile { Name = "Alpha", DomainName = "alpha.local" };
        var beta = new Profile { Name = "Beta", DomainName = "beta.local" };
        program.Db.Profiles.AddRange(alpha, beta);
        // Saving assigns the profile ids that SaveReport copies into ProfileId.
        program.Db.SaveChanges();
        return (alpha, beta);
    }

    [Fact]
    public async Task SavedReportsAreListedNewestFirstUnderTheirProfiles()
    {
        using var program = new TestProgram();
        var (alpha, beta) = SaveProfiles(program);
        var older = await SaveReport(program, alpha, new DateTime(2025, 3, 1, 9, 0, 0));
        var newer = await SaveReport(program, alpha, new DateTime(2026, 3, 1, 9, 0, 0));
        var other = await SaveReport(program, beta, new DateTime(2026, 1, 1, 9, 0, 0));

        var history = program.Get<HistoryViewModel>();
        // The tree is read as soon as Execute returns, so the test expects the refresh to have
        // completed by then.
        history.RefreshDataCommand.Execute(null);

        var alphaItem = history.ReportHistoryTree.Single(i => i.ProfileId == alpha.Id);
        Assert.Equal("Alpha", alphaItem.Name);
        // Children are ordered newest first, so the newer report comes before the older one.
        Assert.Equal([newer.Id, older.Id], alphaItem.Children.Select(c => c.ReportId));
        // A child's name is its creation time formatted as year-month-day hours:minutes:seconds.
        Assert.Equal("2026-03-01 09:00:00", alphaItem.Children[0].Name);
        Assert.Equal(other.Id, Assert.Single(history.ReportHistoryTree.Single(i => i.ProfileId == beta.Id).Children).ReportId);
    }

    [Fact]
    public async Task DeletingReportsRemovesTheirStoredDataAndLeavesOthersWhole()
    {
        using var program = new TestProgram();
        var (alpha, beta) = SaveProfiles(program);
        var deleted = await SaveReport(program, alpha, new DateTime(2026, 3, 1));
        var kept = await SaveReport(program, alpha, new DateTime(2026, 3, 2));
        var old = await SaveReport(program, alpha, new DateTime(2020, 1, 1));
        await SaveReport(program, beta, new DateTime(2026, 3, 3));

        (int objects, int entries, int principals, int members) Stored(int reportId)
        {
            using var db = program.NewContext();
            // Group members reach a report only through their group principal, so the report's
            // principal ids are gathered first and members are matched by GroupId.
            var principalIds = db.Principals.Where(p => p.ReportId == reportId).Select(p => p.Id).ToList();
            return (db.ADObjects.Count(o => o.ReportId == reportId),
                db.Permissions.Count(p => p.Object.ReportId == reportId),
                principalIds.Count,
                db.GroupMembers.Count(m => principalIds.Contains(m.GroupId)));
        }
        var keptBefore = Stored(kept.Id);
        // The deleted report must have entries and members, or the all-zero check below would
        // prove nothing.
        Assert.True(Stored(deleted.Id).entries > 0 && Stored(deleted.Id).members > 0);

        var history = program.Get<HistoryViewModel>();
        history.DeleteReportById(deleted.Id);

        Assert.Equal((0, 0, 0, 0), Stored(deleted.Id));
        // Another report of the same profile keeps every one of its counts.
        Assert.Equal(keptBefore, Stored(kept.Id));
        // Among the remaining reports only the oldest falls before the cutoff, so one deletion is
        // counted.
        Assert.Equal(1, history.DeleteReportsOlderThanDate(new DateTime(2025, 1, 1)));
        Assert.Equal((0, 0, 0, 0), Stored(old.Id));
        // Beta has a single report, so deleting by its profile removes exactly one.
        Assert.Equal(1, history.DeleteReportsByProfileId(beta.Id));
        using var db = program.NewContext();
        // Of the four reports saved, only kept remains.
        Assert.Equal(kept.Id, Assert.Single(db.Reports).Id);
    }
}
