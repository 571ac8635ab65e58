/*
 * Runs ExportEngine on the mock report from MockDataGenerator and checks three things: the CSV
 * output under each combination of the metadata and group-member settings, the Excel workbook with
 * its separate member sheet, and the failure result when the target folder does not exist. In the
 * CSV test, settings on the shared UserSettingsHelper are changed between exports, so each step
 * inherits what earlier steps left set. CSV lines are split by Fields and compared with the
 * report's ACL entries flattened in tree order.
 */
using System.Text;
using ADPermissionsReporter.Core;
using ADPermissionsReporter.Export;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using ClosedXML.Excel;
using Xunit;
using static ADPermissionsReporter.Export.ExportEngine;

namespace ADPermissionsReporter.Tests;

public class ExportTests
{
    [Fact]
    public async Task CsvExportWritesMetadataEntriesAndGroupMembersAsSet()
    {
        using var program = new TestProgram();
        var engine = program.Get<ExportEngine>();
        var settings = program.Get<UserSettingsHelper>();
        var (report, roots) = BuildReport();
        // Pairs every ACL entry with its object, walking each root and its descendants in
        // SelfAndDescendants order; the CSV rows are expected in exactly this order.
        var entries = roots.SelectMany(r => r.SelfAndDescendants).SelectMany(o => o.ACL.Select(e => (Object: o, Entry: e))).ToList();
        var memberCount = entries.Sum(x => x.Entry.GroupMemberPermissions.Count);
        // The member assertions below would pass trivially if the mock data held no group members.
        Assert.True(memberCount > 0);
        var path = Path.Combine(Path.GetTempPath(), $"adpr-export-{Guid.NewGuid():N}.csv");
        ExportCompletedEventArgs? completed = null;
        var progress = new List<int>();
        engine.ExportCompleted += (_, e) => completed = e;
        engine.ExportProgress += (_, e) => progress.Add(e.ProgressPercentage);
        try
        {
            // Metadata on, members off: metadata lines, a blank line, the header, one row per entry in tree order.
            settings.ExportIncludeMetadata = true;
            settings.ExportIncludeMembers = false;
            var result = await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.CSV, path);
            // The result that is returned and the one raised through ExportCompleted must be the
            // same object.
            Assert.Same(completed, result);
            Assert.True(result.Success, result.Error);
            Assert.Equal(path, result.FilePath);
            // Only the final progress value is checked; it must be 100.
            Assert.Equal(100, progress.Last());
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            Assert.Equal("Report: " + report.Profile!.Name, lines[0]);
            Assert.Contains("Domain: " + report.Profile.DomainName, lines);
            // A Server line must appear exactly when the profile's CustomServer is non-empty.
            Assert.Equal(!string.IsNullOrEmpty(report.Profile.CustomServer), lines.Any(l => l.StartsWith("Server:")));
            var header = Array.IndexOf(lines, "Object,Object type,Principal,Principal type,Access,Permissions,Applies to,Inherited");
            // Exactly one blank line separates the metadata block from the column header.
            Assert.Equal("", lines[header - 1]);
            var rows = lines.Skip(header + 1).Select(Fields).ToList();
            // Columns 0, 2, 4 and 5 hold object, principal, access and permissions, and the access
            // text comes from AllowOrDeny.
            Assert.Equal(entries.Select(x => new[] { x.Object.DistinguishedName, x.Entry.DisplayName, x.Entry.AllowOrDeny ? "Allow" : "Deny", x.Entry.BasicPermissions }),
                rows.Select(r => new[] { r[0], r[2], r[4], r[5] }));

            // Empty metadata fields kept when asked; metadata off starts with the header.
            settings.ExportExcludeEmptyMetadataFields = false;
            await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.CSV, path);
            // With empty fields kept, a Server line with nothing after the label is expected,
            // which holds only while the profile has no custom server.
            Assert.Contains("Server: ", File.ReadAllLines(path));
            settings.ExportIncludeMetadata = false;
            await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.CSV, path);
            Assert.StartsWith("Object,", File.ReadAllLines(path)[0]);

            // Members on: each member row follows its group's row and names the group.
            settings.ExportIncludeMembers = true;
            await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.CSV, path);
            // Skip(1) drops the header, because metadata is still off from the previous step.
            rows = File.ReadAllLines(path).Skip(1).Select(Fields).ToList();
            // Each entry's own row comes first with an empty group column (index 8), followed by
            // one row per member naming the entry. For an entry G with members A and B, the
            // expected pairs are [G, ""], [A, G], [B, G].
            var expected = entries.SelectMany(x => x.Entry.GroupMemberPermissions.Select(m => new[] { m.DisplayName, x.Entry.DisplayName }).Prepend([x.Entry.DisplayName, ""]));
            Assert.Equal(expected, rows.Select(r => new[] { r[2], r[8] }));

            // Members apart: main rows, then a heading, the header again and the member rows.
            settings.ExportExcludeMembersFromMain = true;
            await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.CSV, path);
            lines = File.ReadAllLines(path);
            var heading = Array.IndexOf(lines, "Group members");
            Assert.Equal(entries.Count, heading - 2);
            Assert.Equal(lines[0], lines[heading + 1]);
            // Every line after the heading and the repeated header is a member row, one per
            // member.
            Assert.Equal(memberCount, lines.Length - heading - 2);
            Assert.All(lines.Skip(heading + 2).Select(Fields), r => Assert.NotEqual("", r[8]));

            // Principal view: the principal first, rows sorted by principal name.
            settings.ExportIncludeMembers = false;
            // Members are turned off again, while ExportExcludeMembersFromMain stays true and
            // metadata stays off from earlier steps.
            await engine.ExportAsync(report, roots, ExportSource.PrincipalView, ExportFormat.CSV, path);
            var principals = File.ReadAllLines(path).Skip(1).Select(l => Fields(l)[0]).ToList();
            // The principal view puts the principal in column 0 and is expected to sort
            // case-insensitively, so the expected list is the entries' display names ordered the
            // same way.
            Assert.Equal(entries.Select(x => x.Entry.DisplayName).Order(StringComparer.OrdinalIgnoreCase), principals);
        }
        finally
        {
            // The file is deleted even when an assertion fails.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ExcelExportWritesMetadataEntriesAndMemberSheet()
    {
        using var program = new TestProgram();
        var engine = program.Get<ExportEngine>();
        var settings = program.Get<UserSettingsHelper>();
        // With members on and kept apart from the main sheet, the first sheet should hold only
        // entry rows.
        settings.ExportIncludeMembers = true;
        settings.ExportExcludeMembersFromMain = true;
        var (report, roots) = BuildReport();
        var entries = roots.SelectMany(r => r.SelfAndDescendants).SelectMany(o => o.ACL).ToList();
        var path = Path.Combine(Path.GetTempPath(), $"adpr-export-{Guid.NewGuid():N}.xlsx");
        try
        {
            var result = await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.Excel, path);
            Assert.True(result.Success, result.Error);

            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet(1);
            // Metadata is written as label and value pairs in columns A and B, starting at row 1.
            Assert.Equal("Report", sheet.Cell(1, 1).GetString());
            Assert.Equal(report.Profile!.Name, sheet.Cell(1, 2).GetString());
            // The header row is found by its Object cell in column A, wherever the metadata ends.
            var header = sheet.Column(1).CellsUsed().First(c => c.GetString() == "Object").Address.RowNumber;
            // The last used row is the header plus one per entry, which shows that no member rows
            // landed on the main sheet.
            Assert.Equal(header + entries.Count, sheet.LastRowUsed()!.RowNumber());
            // The first data row must be the root object, so tree order starts at the root.
            Assert.Equal(roots[0].DistinguishedName, sheet.Cell(header + 1, 1).GetString());
            var members = workbook.Worksheet("Group members");
            // One header row plus one row per group member, summed over all entries.
            Assert.Equal(1 + entries.Sum(e => e.GroupMemberPermissions.Count), members.LastRowUsed()!.RowNumber());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ExportToAnUnwritablePathFails()
    {
        using var program = new TestProgram();
        var engine = program.Get<ExportEngine>();
        var (report, roots) = BuildReport();
        // The folder is a fresh GUID that is never created, so writing the file cannot succeed.
        var path = Path.Combine(Path.GetTempPath(), $"adpr-missing-{Guid.NewGuid():N}", "report.csv");

        var result = await engine.ExportAsync(report, roots, ExportSource.TableView, ExportFormat.CSV, path);

        // The failure is reported through the result, with a non-empty Error, rather than thrown
        // out of ExportAsync.
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    /// <summary>
    /// The program's mock report.
    /// </summary>
    private static (Report report, List<ADObject> roots) BuildReport()
    {
        // The profile's name and domain are what the metadata assertions read back.
        var report = new Report
        {
            Profile = new Profile { Name = "Test profile", DomainName = "example.com" },
            ReportCreatedDT = new DateTime(2026, 1, 2, 3, 4, 0)
        };
        // A single root, which the tests reach as roots[0].
        return (report, [MockDataGenerator.CreateMockRootObject(report, "DC=example,DC=com")]);
    }

    /// <summary>
    /// The fields of one RFC 4180 line.
    /// </summary>
    private static string[] Fields(string line)
    {
        List<string> fields = [];
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            // Inside quotes, a doubled quote stands for one literal quote and a single quote ends
            // quoting. For example, a,"b,""c""",d splits into a, then b,"c", then d.
            if (quoted && line[i] == '"')
            {
                if (i + 1 < line.Length && line[i + 1] == '"')
                    field.Append(line[++i]);
                else
                    quoted = false;
            }
            else if (line[i] == '"')
                quoted = true;
            else if (line[i] == ',' && !quoted)
            {
                // A comma ends a field only outside quotes.
                fields.Add(field.ToString());
                field.Clear();
            }
            else
                field.Append(line[i]);
        }
        // The last field has no trailing comma, so it is added after the loop; an empty line gives
        // one empty field.
        fields.Add(field.ToString());
        return [.. fields];
    }
}
