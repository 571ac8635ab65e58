/*
 * Carries one progress message and its category for progress events. Type is meant to hold one of
 * the four constants, but the constructor accepts any string.
 */
using System;

namespace ADPermissionsReporter.Models;

public class ProgressChangedArgs : EventArgs
{
    public const string TYPE_INFO = "Info";
    public const string TYPE_WARN = "Warning";
    public const string TYPE_ERROR = "Error";
    public const string TYPE_TASK = "Task";

    public string Progress { get; private set; }
    public string Type { get; private set; }

    public ProgressChangedArgs(string progress, string type)
    {
        Progress = progress;
        Type = type;
    }
}
