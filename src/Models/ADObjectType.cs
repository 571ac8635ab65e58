namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// Kind of a directory object or principal. Unknown is 0, the value that means "not yet known".
    /// </summary>
    public enum ADObjectType
    {
        Unknown = 0,
        Other,
        User,
        Computer,
        Group,
        Contact,
        Container,
        OrgUnit,
        Domain,
        GroupPolicyObject,
        ManagedServiceAccount,
        GroupManagedServiceAccount,
        SecurityPrincipal,
        Infrastructure,
        Trust,
        Site,
        Subnet,
        Printer,
        Application,
        CertificateAuthority,
        DfsConfiguration,
        RPCContainer,
        Policy,
        RID,
        DNSZone,
        DNSNode
    }

    /// <summary>
    /// Which objects an access entry applies to.
    /// </summary>
    public enum ApplyToType
    {
        ThisObjectOnly,
        ThisObjectAndAllChildren,
        ChildrenOnly,
        SpecificClassOnly,
        ThisObjectAndSpecificChildClass
    }

    /// <summary>
    /// The objects a profile reports on; the names are ProfileViewModel's labels without spaces.
    /// </summary>
    public enum ScanTargetObjects
    {
        OrganizationalUnits,
        Containers,
        GroupPolicyObjects,
        AllObjects,
        CustomFilter
    }

    /// <summary>
    /// Search scope of a custom filter, in the order of System.DirectoryServices.SearchScope.
    /// </summary>
    public enum ScanDepth
    {
        Base,
        OneLevel,
        Subtree
    }
}
