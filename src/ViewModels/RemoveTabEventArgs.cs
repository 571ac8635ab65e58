namespace ADPermissionsReporter.ViewModels
{
    public class RemoveTabEventArgs : EventArgs
    {
        public int ActionViewModelId { get; set; }

        /// <summary>
        /// Spelling is part of the property name; renaming breaks every caller.
        /// </summary>
        public int NewProfielId { get; set; }
    }
}
