/*
 * Carries two ids for a tab-removal event; both default to zero.
 */
namespace ADPermissionsReporter.ViewModels
{
    public class RemoveTabEventArgs : EventArgs
    {
        public int ActionViewModelId { get; set; }

        public int NewProfileId { get; set; }
    }
}
