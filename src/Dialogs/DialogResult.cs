namespace ADPermissionsReporter.Dialogs
{
    /// <summary>
    /// How the user closed a dialog.
    /// </summary>
    public enum DialogResult
    {
        None,
        Save,
        Cancel,
        Yes,
        No
    }
}
