using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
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

        public enum ExportSource
        {
            TableView,
            PrincipalView
        }

        private readonly ILogger<ExportEngine> _log;
        private readonly UserSettingsHelper _settings;

        public event EventHandler<ExportProgressEventArgs>? ExportProgress;
        public event EventHandler<ExportCompletedEventArgs>? ExportCompleted;

        public ExportEngine(ILogger<ExportEngine> logger, UserSettingsHelper settings)
        {
            _log = logger;
            _settings = settings;
        }

        public Task<ExportCompletedEventArgs> ExportAsync(Report report, IEnumerable<ADObject> roots, ExportSource source, ExportFormat format, string filePath)
        {
            throw new NotImplementedException();
        }
    }
}
