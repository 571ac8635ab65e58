namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// The update server's answer: the newest version and any special deal.
    /// </summary>
    public class NewVersionInfo
    {
        public string Version { get; set; } = "0.0.0.0";
        public List<string> Changelog { get; set; } = [];
        /// <summary>
        /// yyyyMMdd.
        /// </summary>
        public string BuildDate { get; set; } = string.Empty;
        public bool HaveSpecialDeal { get; set; }
        public string? SpecialDealMessage { get; set; }
        public string? SpecialDealUrlText { get; set; }
        public string? SpecialDealURL { get; set; }
    }
}
