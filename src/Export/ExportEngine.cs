/*
 * Exports a report's access entries to CSV or Excel. ExportAsync snapshots the settings and roots,
 * runs Export on a worker thread, and turns any exception into a failed result raised through
 * ExportCompleted. Export flattens the object trees into rows and can regroup them by principal.
 * It puts group members after their group's row or in a separate section, then hands everything to
 * the CSV or Excel writer. GetHeaders and GetCells must agree on column order, and RowProgress
 * raises ExportProgress as rows are written.
 */
using System.IO;
using System.Text;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging;

namespace ADPermissionsReporter.Export
{
    /// <summary>
    /// Writes a report's table or principal view to a CSV file or an Excel workbook.
    /// </summary>
    public class ExportEngine
    {
        public enum ExportFormat
        {
            CSV,
            Excel
        }

        /// <summary>
        /// TableView puts object columns first in tree order. PrincipalView puts principal columns
        /// first and gathers each principal's entries together.
        /// </summary>
        public enum ExportSource
        {
            TableView,
            PrincipalView
        }

        /// <summary>
        /// One exported access entry on its object; MemberOf names the group a member's entry comes through.
        /// </summary>
        private sealed record Row(ADObject Object, Permission Entry, string? MemberOf);

        private const string MembersHeading = "Group members";

        private readonly ILogger<ExportEngine> _log;
        private readonly UserSettingsHelper _settings;

        /// <summary>
        /// Raised from the worker thread that runs Export, so a WPF handler has to dispatch to the
        /// UI thread before touching controls.
        /// </summary>
        public event EventHandler<ExportProgressEventArgs>? ExportProgress;
        /// <summary>
        /// Raised once per ExportAsync call, on success or failure, before the result is returned.
        /// </summary>
        public event EventHandler<ExportCompletedEventArgs>? ExportCompleted;

        public ExportEngine(ILogger<ExportEngine> logger, UserSettingsHelper settings)
        {
            _log = logger;
            _settings = settings;
        }

        /// <summary>
        /// Writes the entries of every object under roots to filePath with the export settings, off
        /// the caller's thread. A failure is logged and returned in the result, not thrown.
        /// </summary>
        public async Task<ExportCompletedEventArgs> ExportAsync(Report report, IEnumerable<ADObject> roots, ExportSource source, ExportFormat format, string filePath)
        {
            var result = new ExportCompletedEventArgs { FilePath = filePath, Format = format, Source = source };
            try
            {
                // Settings and the caller's collection are read here, on the caller's thread.
                var options = new ExportOptions
                {
                    IncludeGroupMembers = _settings.ExportIncludeMembers,
                    ExcludeMembersFromMain = _settings.ExportExcludeMembersFromMain,
                    IncludeMetadata = _settings.ExportIncludeMetadata,
                    ExcludeEmptyMetadataFields = _settings.ExportExcludeEmptyMetadataFields,
                    ImproveExportPerformance = _settings.ImproveExportPerformance,
                    ExportFormat = format
                };
                var rootList = roots.ToList();
                // Any exception thrown by Export, file I/O errors included, surfaces here through
                // await and is caught below, so Success stays false.
                await Task.Run(() => Export(report, rootList, source, options, filePath));
                result.Success = true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Export to {FilePath} failed", filePath);
                result.Error = ex.Message;
            }
            ExportCompleted?.Invoke(this, result);
            return result;
        }

        private void Export(Report report, List<ADObject> roots, ExportSource source, ExportOptions options, string filePath)
        {
            OnProgress(0, "Collecting entries...");
            // Each root contributes itself and its descendants parents first, and each object
            // contributes its entries in ACL order. The query is lazy and runs in the loop below.
            var entries = roots.SelectMany(r => r.SelfAndDescendants).SelectMany(o => o.ACL.Select(e => (Object: o, Entry: e)));
            if (source == ExportSource.PrincipalView)
            {
                // GroupBy keeps the original order inside each group, and groups are sorted by
                // their first entry's display name. Every entry naming one user thus forms one
                // block, ordered by object as in the table view.
                entries = entries.GroupBy(x => x.Entry.Principal.SidString, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.First().Entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .SelectMany(g => g);
            }

            // Member rows follow their group's row, or go to their own section.
            List<Row> mainRows = [];
            List<Row> memberRows = [];
            foreach (var (adObject, entry) in entries)
            {
                mainRows.Add(new Row(adObject, entry, null));
                if (!options.IncludeGroupMembers)
                    continue;
                // A group entry with three member entries gives either the group row followed by
                // three rows marked with the group's name, or one main row plus three rows in
                // memberRows.
                var target = options.ExcludeMembersFromMain ? memberRows : mainRows;
                foreach (var member in entry.GroupMemberPermissions)
                    target.Add(new Row(adObject, member, entry.DisplayName));
            }

            var headers = GetHeaders(source, options);
            var metadata = options.IncludeMetadata ? GetMetadata(report, options) : [];
            // The total counts rows in both lists, because both writers report progress for every
            // row they write.
            var progress = new RowProgress(this, mainRows.Count + memberRows.Count);
            if (options.ExportFormat == ExportFormat.Excel)
                WriteExcel(filePath, metadata, headers, mainRows, memberRows, source, options, progress);
            else
                WriteCsv(filePath, metadata, headers, mainRows, memberRows, source, options, progress);
            // RowProgress stops at 90 percent, so 100 comes only from here, after the file is
            // written.
            OnProgress(100, "Export complete");
        }

        private static List<string> GetHeaders(ExportSource source, ExportOptions options)
        {
            // The column order here must match GetCells, which swaps the same two pairs of
            // columns.
            List<string> headers = source == ExportSource.PrincipalView
                ? ["Principal", "Principal type", "Object", "Object type"]
                : ["Object", "Object type", "Principal", "Principal type"];
            headers.AddRange(["Access", "Permissions", "Applies to", "Inherited"]);
            if (options.IncludeGroupMembers)
                headers.Add("Member of");
            return headers;
        }

        private static string[] GetCells(Row row, ExportSource source, ExportOptions options)
        {
            string[] objectCells = [row.Object.DistinguishedName ?? string.Empty, row.Object.ObjectType.ToString()];
            string[] principalCells = [row.Entry.DisplayName ?? string.Empty, row.Entry.TypeString];
            List<string> cells = source == ExportSource.PrincipalView
                ? [.. principalCells, .. objectCells]
                : [.. objectCells, .. principalCells];
            cells.AddRange([row.Entry.AllowOrDeny ? "Allow" : "Deny", row.Entry.BasicPermissions, row.Entry.ApplyToDisplayText, row.Entry.IsInherited ? "Yes" : "No"]);
            if (options.IncludeGroupMembers)
                cells.Add(row.MemberOf ?? string.Empty);
            return [.. cells];
        }

        private static List<(string Label, string Value)> GetMetadata(Report report, ExportOptions options)
        {
            List<(string Label, string Value)> metadata =
            [
                ("Report", report.Profile?.Name ?? string.Empty),
                ("Domain", report.Profile?.DomainName ?? string.Empty),
                ("Server", report.Profile?.CustomServer ?? string.Empty),
                ("Date", report.ReportCreatedDT.ToString("yyyy-MM-dd HH:mm"))
            ];
            // A profile on a custom server has no domain name, so with empty fields excluded its
            // Domain line is dropped. With no profile loaded, only the Date line remains.
            return options.ExcludeEmptyMetadataFields ? metadata.Where(m => !string.IsNullOrEmpty(m.Value)).ToList() : metadata;
        }

        private static void WriteCsv(string filePath, List<(string Label, string Value)> metadata, List<string> headers, List<Row> mainRows,
            List<Row> memberRows, ExportSource source, ExportOptions options, RowProgress progress)
        {
            // Overwrites any existing file. The byte order mark lets Excel recognize UTF-8, and
            // CRLF line ends follow RFC 4180.
            using var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)) { NewLine = "\r\n" };
            foreach (var (label, value) in metadata)
                writer.WriteLine(CsvLine([label + ": " + value]));
            if (metadata.Count > 0)
                writer.WriteLine();

            writer.WriteLine(CsvLine(headers));
            foreach (var row in mainRows)
            {
                writer.WriteLine(CsvLine(GetCells(row, source, options)));
                progress.RowWritten();
            }

            // In separate-members mode the members follow the main table as a second block, with
            // its own heading and a repeated header row.
            if (options.IncludeGroupMembers && options.ExcludeMembersFromMain)
            {
                writer.WriteLine();
                writer.WriteLine(CsvLine([MembersHeading]));
                writer.WriteLine(CsvLine(headers));
                foreach (var row in memberRows)
                {
                    writer.WriteLine(CsvLine(GetCells(row, source, options)));
                    progress.RowWritten();
                }
            }
        }

        /// <summary>
        /// Fields joined by commas; a field with a comma, quote, CR or LF is quoted with its quotes doubled (RFC 4180).
        /// </summary>
        private static string CsvLine(IEnumerable<string> fields)
        {
            // For example, the field He said "hi", ok becomes "He said ""hi"", ok", while a field
            // without those characters is written unchanged.
            return string.Join(",", fields.Select(f => f.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f));
        }

        private static void WriteExcel(string filePath, List<(string Label, string Value)> metadata, List<string> headers, List<Row> mainRows,
            List<Row> memberRows, ExportSource source, ExportOptions options, RowProgress progress)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Permissions");
            // Ends up as the header row: one row per metadata item, plus a blank row when there is
            // any metadata.
            var firstRow = 1;
            foreach (var (label, value) in metadata)
            {
                sheet.Cell(firstRow, 1).Value = label;
                sheet.Cell(firstRow, 2).Value = value;
                firstRow++;
            }
            if (metadata.Count > 0)
                firstRow++;
            WriteSheet(sheet, firstRow, headers, mainRows, source, options, progress);

            if (options.IncludeGroupMembers && options.ExcludeMembersFromMain)
                WriteSheet(workbook.Worksheets.Add(MembersHeading), 1, headers, memberRows, source, options, progress);

            workbook.SaveAs(filePath);
        }

        private static void WriteSheet(IXLWorksheet sheet, int firstRow, List<string> headers, List<Row> rows, ExportSource source,
            ExportOptions options, RowProgress progress)
        {
            for (var column = 0; column < headers.Count; column++)
                sheet.Cell(firstRow, column + 1).Value = headers[column];
            var rowNumber = firstRow;
            foreach (var row in rows)
            {
                // The row number is advanced before writing, so data starts below the header.
                // After the loop it holds the last data row, or the header row when rows is empty.
                rowNumber++;
                var cells = GetCells(row, source, options);
                for (var column = 0; column < cells.Length; column++)
                    sheet.Cell(rowNumber, column + 1).Value = cells[column];
                progress.RowWritten();
            }

            if (!options.ImproveExportPerformance)
            {
                // The table range spans the header and all data rows. In performance mode neither
                // the table nor column fitting is applied, leaving a plain range with default
                // widths.
                sheet.Range(firstRow, 1, rowNumber, headers.Count).CreateTable();
                sheet.Columns().AdjustToContents();
            }
        }

        private void OnProgress(int percentage, string message)
        {
            ExportProgress?.Invoke(this, new ExportProgressEventArgs { ProgressPercentage = percentage, StatusMessage = message });
        }

        /// <summary>
        /// Reports progress in steps of ten percent while rows are written.
        /// </summary>
        private sealed class RowProgress(ExportEngine engine, int total)
        {
            private int _written;
            private int _lastStep;

            public void RowWritten()
            {
                _written++;
                // Integer tenths: with 250 rows, row 25 gives step 1 (10 percent) and row 250
                // gives step 10, which is not reported. With 3 rows, rows 1 and 2 report 30 and
                // 60. total is never zero here, since only counted rows call this.
                var step = _written * 10 / total;
                if (step > _lastStep && step < 10)
                {
                    _lastStep = step;
                    engine.OnProgress(step * 10, $"Writing row {_written} of {total}...");
                }
            }
        }
    }
}
