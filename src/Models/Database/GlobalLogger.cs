using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ADPermissionsReporter.Models.Database
{
    /// <summary>
    /// Logger for static helpers that have no injected one; App points it at the program's logging.
    /// </summary>
    public static class GlobalLogger
    {
        public static ILogger Logger { get; set; } = NullLogger.Instance;

        public static void LogError(Exception ex, string message)
        {
            Logger.LogError(ex, message);
        }
    }
}
