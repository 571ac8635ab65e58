namespace ADPermissionsReporter.Models
{
    public enum AuditEntryPointType
    {
        DomainObject,
        OrganizationalUnit,
        Container
    }

    /// <summary>
    /// A container a profile scans instead of the whole domain.
    /// </summary>
    public class AuditEntryPoint
    {
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public Profile? Profile { get; set; }
        public string ObjectPath { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public AuditEntryPointType Type { get; set; }
        public DateTime Added { get; set; }
    }
}
