/*
 * Data passed around an export: progress and completion event arguments, plus the options that
 * choose the format and content. ExportFormat and ExportSource come from ExportEngine through the
 * static import.
 */
using System;
using static ADPermissionsReporter.Export.ExportEngine;

namespace ADPermissionsReporter.Export
{
    public class ExportProgressEventArgs : EventArgs
    {
        public int ProgressPercentage { get; set; }
        public string StatusMessage { get; set; }
    }

    public class ExportCompletedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public string? Error { get; set; }
        public ExportFormat Format { get; set; }
        public ExportSource Source { get; set; }
    }

    public class ExportOptions
    {
        public bool IncludeGroupMembers { get; set; }

        public bool ImproveExportPerformance { get; set; }
        public bool ExcludeMembersFromMain { get; set; }

        /// <summary>
        /// Metadata is included, and empty metadata fields are left out, unless a caller turns
        /// these off.
        /// </summary>
        public bool IncludeMetadata { get; set; } = true;
        public bool ExcludeEmptyMetadataFields { get; set; } = true;
        public ExportFormat ExportFormat { get; set; }
    }
}
