namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// A security principal named in an access entry, with its group members when it is a group.
    /// </summary>
    public class ADPrincipal
    {
        public int Id { get; set; }
        public int ReportId { get; set; }
        public string SidString { get; set; } = string.Empty;
        public string? PrincipalName { get; set; }
        public string? DisplayName { get; set; }
        public string? NetBiosDomain { get; set; }
        public string? DnsDomain { get; set; }
        public ADObjectType Type { get; set; }
        public bool Disabled { get; set; }
        public bool NameCannotBeResolved { get; set; }
        public List<GroupMember> GroupMembers { get; set; } = [];

        public string DomainAndUsername => PrincipalName ?? SidString;

        public string TypeString => Type.ToString();

        /// <summary>
        /// A copy with its own member list, so trimming the copy's members leaves this one whole.
        /// </summary>
        public ADPrincipal Copy()
        {
            var copy = (ADPrincipal)MemberwiseClone();
            copy.Id = 0;
            copy.GroupMembers = GroupMembers.Select(m => new GroupMember
            {
                MembershipType = m.MembershipType,
                ParentGroupName = m.ParentGroupName,
                Principal = m.Principal
            }).ToList();
            return copy;
        }
    }

    /// <summary>
    /// A member of a group principal and how it is a member.
    /// </summary>
    public class GroupMember
    {
        public enum GroupMembershipType
        {
            Direct,
            Nested,
            Primary
        }

        public int Id { get; set; }
        public int GroupId { get; set; }
        public int PrincipalId { get; set; }
        public GroupMembershipType MembershipType { get; set; }
        public string? ParentGroupName { get; set; }
        public ADPrincipal Principal { get; set; } = null!;
    }
}
