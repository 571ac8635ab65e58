/*
 * Checks how Permission turns a rights mask and an optional schema target into display names, and
 * how those names feed the one-line summary. It also checks how ReportViewModel folds similar
 * access entries together and how names are sorted. Entry builds an allowed entry for one fixed
 * SID and lets each test override fields, so each entry differs from the base only in what its
 * lambda changes. The grouping test runs the program's services through TestProgram.
 */
using System.DirectoryServices;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using ADPermissionsReporter.ViewModels;
using Xunit;
using static ADPermissionsReporter.Models.ADSchemaEntry;

namespace ADPermissionsReporter.Tests;

public class PermissionTests
{
    /// <summary>
    /// Every entry from Entry uses this principal unless the change action replaces it; the
    /// grouping test also matches it against its lower-case form.
    /// </summary>
    private const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1106";

    /// <summary>
    /// Without a type and target the names use the all-objects wording, as in "Read all
    /// properties"; with them, the target's display name is worked into the text.
    /// </summary>
    private static List<string> Names(ActiveDirectoryRights rights, SchemaEntryType? type = null, string? target = null) =>
        Permission.GetIndividualPermissionsDescriptions(rights, type, target);

    /// <summary>
    /// The change action runs after the defaults are set, so whatever it assigns overrides the
    /// allowed flag, the principal or the rights.
    /// </summary>
    private static Permission Entry(ActiveDirectoryRights rights, Action<Permission>? change = null)
    {
        var entry = new Permission { Principal = new ADPrincipal { SidString = Sid }, RawPermissionsInt = (int)rights, AllowOrDeny = true };
        change?.Invoke(entry);
        return entry;
    }

    [Fact]
    public void PermissionNamesFollowRightsAndTarget()
    {
        // GenericAll yields a single name, not one per right it includes.
        Assert.Equal(["Full control"], Names(ActiveDirectoryRights.GenericAll, SchemaEntryType.Class, "user"));
        var createDelete = ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild;
        Assert.Equal(["Create child user objects", "Delete child user objects"], Names(createDelete, SchemaEntryType.Class, "user"));
        Assert.Equal(["Create all child objects", "Delete all child objects"], Names(createDelete));

        var readWrite = ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty;
        Assert.Equal(["Read member property", "Write member property"], Names(readWrite, SchemaEntryType.Attribute, "member"));
        // The wording follows the target type: an attribute gets "property", a property set gets
        // "properties", and an extended right gets its bare name.
        Assert.Equal(["Read Personal Information properties", "Write Personal Information properties"], Names(readWrite, SchemaEntryType.PropertySet, "Personal Information"));
        Assert.Equal(["Read Reset Password", "Write Reset Password"], Names(readWrite, SchemaEntryType.ExtendedRight, "Reset Password"));
        Assert.Equal(["Read all properties", "Write all properties"], Names(readWrite));

        // A property set granted with read or write is not named again as an extended right.
        var readExtended = ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.ExtendedRight;
        // With ReadProperty also set, the ExtendedRight bit adds no name for a property set;
        // ExtendedRight alone names the set by its display name.
        Assert.Equal(["Read Personal Information properties"], Names(readExtended, SchemaEntryType.PropertySet, "Personal Information"));
        Assert.Equal(["Personal Information"], Names(ActiveDirectoryRights.ExtendedRight, SchemaEntryType.PropertySet, "Personal Information"));
        // An attribute target is not covered by that rule, so its name appears a second time.
        Assert.Equal(["Read member property", "member"], Names(readExtended, SchemaEntryType.Attribute, "member"));
        Assert.Equal(["All extended rights"], Names(ActiveDirectoryRights.ExtendedRight));

        // A name already starting with "validated write to" is kept as is; otherwise "Validated
        // write to " is put in front, as with "service principal name" below.
        Assert.Equal(["validated write to DNS host name"], Names(ActiveDirectoryRights.Self, SchemaEntryType.ValidatedWrite, "validated write to DNS host name"));
        Assert.Equal(["Validated write to service principal name"], Names(ActiveDirectoryRights.Self, SchemaEntryType.ValidatedWrite, "service principal name"));
        Assert.Equal(["All validated writes"], Names(ActiveDirectoryRights.Self));

        // BasicPermissions joins the names with commas in the order the name list gives them,
        // which is not alphabetical; an empty mask gives an empty string.
        Assert.Equal("Read all properties, List contents, List object, Read permissions", Entry(ActiveDirectoryRights.GenericRead).BasicPermissions);
        Assert.Equal("Read telephoneNumber property, Write telephoneNumber property",
            Entry(readWrite, e => { e.TargetType = SchemaEntryType.Attribute; e.TargetDisplayName = "telephoneNumber"; }).BasicPermissions);
        Assert.Equal(string.Empty, Entry(0).BasicPermissions);
    }

    [Fact]
    public void SummaryNamesTwoPermissionsAndCountsTheRest()
    {
        Assert.Equal("List contents", Entry(ActiveDirectoryRights.ListChildren).PermissionDisplayTextSummary);
        Assert.Equal("List contents, Read permissions", Entry(ActiveDirectoryRights.ListChildren | ActiveDirectoryRights.ReadControl).PermissionDisplayTextSummary);
        // The summary sorts names alphabetically, shows the first two and counts the rest: Delete,
        // List contents and Read permissions show two and leave one, in the singular.
        Assert.Equal("Delete, List contents, and 1 more permission",
            Entry(ActiveDirectoryRights.ListChildren | ActiveDirectoryRights.ReadControl | ActiveDirectoryRights.Delete).PermissionDisplayTextSummary);
        // GenericRead's four names sort to List contents, List object, Read all properties and
        // Read permissions, so two are shown and two counted.
        Assert.Equal("List contents, List object, and 2 more permissions", Entry(ActiveDirectoryRights.GenericRead).PermissionDisplayTextSummary);
        Assert.Equal(string.Empty, Entry(0).PermissionDisplayTextSummary);

        // Names of additional entries count once each, after the summary is reset.
        var combined = Entry(ActiveDirectoryRights.ListChildren);
        Assert.Equal("List contents", combined.PermissionDisplayTextSummary);
        combined.AdditionalPermissions = [Entry(ActiveDirectoryRights.ListChildren | ActiveDirectoryRights.ReadControl)];
        // This is still the earlier text: the added entry is only taken in after
        // ResetDisplayTextSummary.
        Assert.Equal("List contents", combined.PermissionDisplayTextSummary);
        combined.ResetDisplayTextSummary();
        Assert.Equal("List contents, Read permissions", combined.PermissionDisplayTextSummary);
        combined.AdditionalPermissions.Add(Entry(ActiveDirectoryRights.Delete | ActiveDirectoryRights.WriteDacl | ActiveDirectoryRights.WriteOwner));
        combined.ResetDisplayTextSummary();
        // The distinct names are Delete, List contents, Read permissions and the two from
        // WriteDacl and WriteOwner. List contents appears twice but counts once, so five names
        // leave three after the first two.
        Assert.Equal("Delete, List contents, and 3 more permissions", combined.PermissionDisplayTextSummary);
    }

    [Fact]
    public void SimilarEntriesAreCombinedWhenTheProfileGroupsThem()
    {
        var list = Entry(ActiveDirectoryRights.ListChildren);
        // Rights are ignored and SIDs match without regard to case, so a GenericAll entry for the
        // lower-cased SID is equal.
        Assert.True(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.GenericAll, e => e.Principal = new ADPrincipal { SidString = Sid.ToLowerInvariant() })));
        Assert.False(list.IsEqualOtherThanPermissions(null));
        // Each check from here changes one other field and must break the match: principal, allow
        // or deny, inheritance, apply-to scope, direct-children-only flag or inherited child
        // class.
        Assert.False(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.ListChildren, e => e.Principal = new ADPrincipal { SidString = "S-1-5-11" })));
        Assert.False(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.ListChildren, e => e.AllowOrDeny = false)));
        Assert.False(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.ListChildren, e => e.IsInherited = true)));
        Assert.False(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.ListChildren, e => e.ApplyTo = ApplyToType.ThisObjectAndAllChildren)));
        Assert.False(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.ListChildren, e => e.ApplyToDirectChildrenOnly = true)));
        Assert.False(list.IsEqualOtherThanPermissions(Entry(ActiveDirectoryRights.ListChildren, e => e.ChildClassInheritingGUID = "bf967aba-0de6-11d0-a285-00aa003049e2")));

        using var program = new TestProgram();
        var report = program.Get<ReportViewModel>();
        // Grouping is driven by the profile of the selected report, switched off later in this
        // test.
        var profile = new Profile { GroupSimilarPermissions = true };
        report.SelectedReport = new Report { Profile = profile };
        var read = Entry(ActiveDirectoryRights.ReadControl);
        var deny = Entry(ActiveDirectoryRights.Delete, e => e.AllowOrDeny = false);
        var write = Entry(ActiveDirectoryRights.WriteProperty);
        var adObject = new ADObject { ACL = [list, read, deny, write] };

        // Selecting the object builds PrincipalDetails: read and write share list's principal and
        // allow flag and are folded into list, while deny keeps its own row because its allow flag
        // differs.
        report.SelectedObject = adObject;
        Assert.Equal([list, deny], report.PrincipalDetails);
        Assert.Equal([read, write], list.AdditionalPermissions);
        // The count is list itself plus its two folded entries; its summary of three names shows
        // two and counts one.
        Assert.Equal(3, list.CombinedPermissionsCount);
        Assert.Equal("List contents, Read permissions, and 1 more permission", list.PermissionDisplayTextSummary);

        profile.GroupSimilarPermissions = false;
        // The object is cleared and set again so the details are built afresh under the changed
        // profile, which also drops list's folded entries and resets its summary.
        report.SelectedObject = null;
        report.SelectedObject = adObject;
        Assert.Equal(adObject.ACL, report.PrincipalDetails);
        Assert.Null(list.AdditionalPermissions);
        Assert.Equal(1, list.CombinedPermissionsCount);
        Assert.Equal("List contents", list.PermissionDisplayTextSummary);
    }

    [Fact]
    public void PermissionNamesSortKnownFirstThenAlphabetically()
    {
        var entry = Entry(ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.Delete | ActiveDirectoryRights.ReadProperty
            | ActiveDirectoryRights.ListChildren | ActiveDirectoryRights.ReadControl);
        entry.AdditionalPermissions =
        [
            Entry(ActiveDirectoryRights.ExtendedRight, e => { e.TargetType = SchemaEntryType.ExtendedRight; e.TargetDisplayName = "Reset Password"; }),
            Entry(ActiveDirectoryRights.ExtendedRight, e => { e.TargetType = SchemaEntryType.ExtendedRight; e.TargetDisplayName = "apply Group Policy"; })
        ];
        // Names with a known place come first in that fixed order, then the rest alphabetically
        // without regard to case, which puts "apply Group Policy" before "Reset Password".
        Assert.Equal(["Read all properties", "Delete", "Read permissions", "List contents", "Create all child objects", "apply Group Policy", "Reset Password"],
            entry.PermissionEditorView.Select(p => p.Name));

        // Known names are matched ignoring case.
        var names = new List<string> { "Zone", "delete", "FULL CONTROL", "apply" };
        names.Sort(PermissionStringComparer.SharedComparer);
        // An ordinal sort would put "Zone" before "apply"; the comparer ignores case for unknown
        // names too.
        Assert.Equal(["FULL CONTROL", "delete", "apply", "Zone"], names);
    }
}
