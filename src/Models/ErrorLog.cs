namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// One row of a report's error log.
    /// </summary>
    public class ErrorLog
    {
        public ErrorLog(Exception ex)
        {
            Time = DateTime.Now;
            Message = ex.Message;
            Details = ex.ToString();
        }

        public DateTime Time { get; }
        public string Message { get; }
        public string Details { get; }
    }
}
