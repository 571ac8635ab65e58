/*
 * Runs ReportViewModel's generation against the mock directory or a failing one and checks what
 * the views, the history list and the database hold afterwards. Generation fills ReportTree, and
 * the table and principal views are built from it on request. A finished report is saved and is
 * loaded into a fresh view model for comparison. Failure and cancellation must leave no tree and
 * no stored report, and IsGenerating must be false again in each case.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.ViewModels;
using Xunit;

namespace ADPermissionsReporter.Tests;

public class ReportTests
{
    /// <summary>
    /// Saving gives the profile its database id before generation uses it.
    /// </summary>
    private static Profile AddProfile(TestProgram program)
    {
        var profile = new Profile { Name = "Mock domain", DomainName = "syverio.local" };
        program.Db.Profiles.Add(profile);
        program.Db.SaveChanges();
        return profile;
    }

    /// <summary>
    /// One text per ACL entry listing the fields compared across save and load, sorted so entry
    /// order does not matter; group-member permissions are compared by count only.
    /// </summary>
    private static string Entries(ADObject adObject) => string.Join("; ", adObject.ACL
        .Select(a => $"{a.Principal.SidString} {a.RawPermissionsInt} {a.AllowOrDeny} {a.ApplyTo} {a.IsInherited} {a.TargetGUID} {a.ChildClassInheritingGUID} members:{a.GroupMemberPermissions.Count}")
        .Order());

    [Fact]
    public async Task GeneratedReportFillsTheViewsIsSavedAndLoadsBack()
    {
        using var program = new TestProgram(useMock: true);
        var profile = AddProfile(program);
        var report = program.Get<ReportViewModel>();

        await report.GenerateReportAsync(profile);

        Assert.Empty(report.ErrorsCollection);
        Assert.False(report.IsGenerating);
        // A whole-domain scan yields a single root at the domain's naming context, with OUs and
        // group policy objects below it.
        var root = Assert.Single(report.ReportTree);
        Assert.Equal("DC=syverio,DC=local", root.DistinguishedName);
        Assert.Contains(root.Children, c => c.DistinguishedName == "OU=Sales,DC=syverio,DC=local" && c.ObjectType == ADObjectType.OrgUnit);
        Assert.Contains(root.SelfAndDescendants, o => o.ObjectType == ADObjectType.GroupPolicyObject
            && o.Parent!.DistinguishedName == "CN=Policies,CN=System,DC=syverio,DC=local");
        var objects = root.SelfAndDescendants.ToList();
        var entries = objects.SelectMany(o => o.ACL).ToList();

        await report.GenerateTableView();
        // The table has one row per ACL entry across all objects.
        Assert.Equal(entries.Count, report.TableViewItems.Count);

        await report.GeneratePrincipalView();
        // The principal tree has one row per distinct SID, and each row's count equals the entries
        // granted to that SID.
        Assert.Equal(entries.Select(e => e.Principal.SidString).Distinct().Count(), report.PrincipalTree.Count);
        Assert.All(report.PrincipalTree, row => Assert.Equal(entries.Count(e => e.Principal.SidString == row.Principal.SidString), row.PermissionCount));
        // With GroupSimilarPermissions on, a new profile's default, the pane keeps every object of the principal.
        foreach (var row in report.PrincipalTree)
        {
            report.SelectedPrincipal = row;
            Assert.Equal(row.Permissions.Select(p => p.Object).Distinct(), report.PrincipalDetails.Select(p => p.Object).Distinct());
        }

        // The report is stored without any explicit save call in this test.
        Assert.True(report.IsSaved);
        var listed = Assert.Single(program.Get<HistoryViewModel>().ReportHistoryTree);
        Assert.Equal(report.SelectedReport!.Id, Assert.Single(listed.Children).ReportId);
        var loaded = program.Get<ReportViewModel>();
        // A new view model loads the report by id, so the comparison below checks what the
        // database kept rather than the objects in memory.
        await loaded.LoadReportAsync(report.SelectedReport!.Id);

        var loadedObjects = Assert.Single(loaded.ReportTree).SelfAndDescendants.ToList();
        Assert.Equal(objects.Select(o => o.DistinguishedName), loadedObjects.Select(o => o.DistinguishedName));
        // Same objects in the same order and, per object, the same set of entries.
        Assert.Equal(objects.Select(Entries), loadedObjects.Select(Entries));
    }

    [Fact]
    public async Task ProfileWithTwoEntryPointsListsEachGroupMemberOnce()
    {
        using var program = new TestProgram(useMock: true);
        var profile = AddProfile(program);
        // With whole-domain scanning off, each entry point becomes its own root, giving two.
        profile.ScanEntireDomain = false;
        profile.EntryPoints.Add(new AuditEntryPoint { ObjectPath = "OU=Sales,DC=syverio,DC=local" });
        profile.EntryPoints.Add(new AuditEntryPoint { ObjectPath = "OU=IT,DC=syverio,DC=local" });
        program.Db.SaveChanges();
        var report = program.Get<ReportViewModel>();

        var generating = report.GenerateReportAsync(profile);
        while (report.ReportTree.Count == 0) await Task.Delay(50);
        await report.GenerateTableView(); // the table is opened before the second entry point is read
        await generating;

        Assert.Equal(2, report.ReportTree.Count);
        // The table still covers the second entry point's entries, so rows read later reach a
        // table that was already open.
        Assert.Equal(report.ReportTree.SelectMany(r => r.SelfAndDescendants).Sum(o => o.ACL.Count), report.TableViewItems.Count);
        var groups = report.ReportTree.SelectMany(r => r.SelfAndDescendants).SelectMany(o => o.ACL)
            .Select(a => a.Principal).Where(p => p.GroupMembers.Count > 0).Distinct().ToList();
        Assert.NotEmpty(groups);
        // Both entry points can reach the same group, yet each group must list each member SID
        // once.
        Assert.All(groups, g => Assert.Equal(g.GroupMembers.Select(m => m.Principal.SidString).Distinct().Count(), g.GroupMembers.Count));
    }

    [Fact]
    public async Task FailingWalkIsShownAsErrorAndNothingIsSaved()
    {
        // Without the mock the directory calls fail on this machine.
        using var program = new TestProgram(useMock: false);
        var profile = AddProfile(program);
        var report = program.Get<ReportViewModel>();

        await report.GenerateReportAsync(profile);

        // The failure ends up as one error entry, and GenerateReportAsync completes without
        // throwing.
        Assert.Single(report.ErrorsCollection);
        Assert.Empty(report.ReportTree);
        Assert.False(report.IsGenerating);
        Assert.False(report.IsSaved);
        using var db = program.NewContext();
        Assert.Empty(db.Reports);
    }

    [Fact]
    public async Task CancelledGenerationLeavesNoTreeAndNothingSaved()
    {
        using var program = new TestProgram(useMock: true);
        var profile = AddProfile(program);
        var report = program.Get<ReportViewModel>();

        var generation = report.GenerateReportAsync(profile);
        // Cancelled once the mock walk has reported its first step after "Preparing".
        var waited = DateTime.Now;
        // Waits for a second progress line, with a ten-second limit so the test cannot hang if the
        // log never grows.
        while (report.ProgressLog.Count < 2 && DateTime.Now - waited < TimeSpan.FromSeconds(10))
            await Task.Delay(50);
        // CanExecute must be true here, while generation is still running.
        Assert.True(report.CancelCommand.CanExecute(null));
        report.CancelCommand.Execute(null);
        await generation;

        Assert.Empty(report.ReportTree);
        // Cancellation is not recorded as an error.
        Assert.Empty(report.ErrorsCollection);
        Assert.False(report.IsGenerating);
        Assert.False(report.IsSaved);
        using var db = program.NewContext();
        Assert.Empty(db.Reports);
    }
}
