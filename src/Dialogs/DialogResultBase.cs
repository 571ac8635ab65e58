/*
 * Carries the DialogResult a dialog closed with back to its caller.
 */
namespace ADPermissionsReporter.Dialogs
{
    public class DialogResultBase
    {
        public DialogResult DialogResult { get; set; }
    }
}
