/*
 * Holds event data for edition-gated features, plus a plain row type describing one feature's free
 * and pro availability.
 */
namespace ADPermissionsReporter.ViewModels
{
    public class ProOnlyEventArgs : EventArgs
    {
        /// <summary>
        /// All boolean flags start false, so each stays false unless a handler or raiser sets it.
        /// </summary>
        public bool CanContinue { get; set; } = false;

        public bool IsFreeVersion { get; set; } = false;

        public string? ProOnlyMessage { get; set; }

        public bool ContainsProOnly { get; set; } = false;

        public bool CheckIsFreeVersion { get; set; } = false;
    }

    public class FreeVsProFeature
    {
        public string? Feature { get; set; }
        public string? Free { get; set; }
        public string? FreeInfo { get; set; }
        public string? Pro { get; set; }
        public string? ProInfo { get; set; }
    }
}
