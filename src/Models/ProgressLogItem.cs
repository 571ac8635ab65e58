/*
 * Records one progress log entry, stamping Date with local time at construction and storing Type
 * and Message as given.
 */
using System;

namespace ADPermissionsReporter.Models;

public class ProgressLogItem
{
    public DateTime Date { get; set; }
    public string Type { get; set; }
    public string Message { get; set; }

    public ProgressLogItem(string type, string message)
    {
        Date = DateTime.Now;
        Type = type;
        Message = message;
    }
}
