namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// The licence the program runs under, as the last successful registration stored it.
    /// </summary>
    public class LicenseInfo
    {
        public enum LicenseMode
        {
            Free,
            Trial,
            Pro,
            Expired
        }

        public bool HaveLicenseData { get; set; }
        public bool HaveLicenseEndData { get; set; }
        public LicenseMode Mode { get; set; }
        public DateTime LicenseEndDate { get; set; }
        public string License { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
    }
}
