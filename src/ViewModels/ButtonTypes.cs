namespace ADPermissionsReporter.ViewModels
{
    /// <summary>
    /// The kind of screen a tab button of the main window opens.
    /// </summary>
    public enum ButtonTypes
    {
        Profile,
        GenerateReport
    }
}
