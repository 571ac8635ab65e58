namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// A schema class, attribute or extended right that an access entry targets.
    /// </summary>
    public class ADSchemaEntry
    {
        public enum SchemaEntryType
        {
            Class,
            Attribute,
            PropertySet,
            ExtendedRight,
            ValidatedWrite
        }

        public SchemaEntryType Type { get; set; }
        public string? GUID { get; set; }
        public string? DisplayName { get; set; }

        /// <summary>
        /// Reads a controlAccessRight's validAccesses: read/write property bits make a property
        /// set, the self bit a validated write, anything else an extended right.
        /// </summary>
        public static SchemaEntryType GetSchemaEntryTypeFromValidAccesses(int validAccesses)
        {
            const int readWriteProperty = 0x10 | 0x20;
            const int self = 0x8;
            if ((validAccesses & readWriteProperty) != 0)
                return SchemaEntryType.PropertySet;
            if ((validAccesses & self) != 0)
                return SchemaEntryType.ValidatedWrite;
            return SchemaEntryType.ExtendedRight;
        }
    }
}
