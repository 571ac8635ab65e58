/*
 * Builds a small fixed domain for a report when no real domain is read. The root DN is split into
 * a NetBIOS name and a DNS name. Domain and well-known principals are created through the report's
 * principal cache, and group memberships are filled in. A tree of objects is then built under the
 * root, each with hand-written access entries. Principals and memberships come first because every
 * entry and every object's owner refers to them. A final pass calls PopulateGroupMemberPermissions
 * on the root and each descendant, and then the root is returned.
 */
using System.DirectoryServices;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using static ADPermissionsReporter.Models.ADSchemaEntry;
using static ADPermissionsReporter.Models.GroupMember;

namespace ADPermissionsReporter.Core
{
    /// <summary>
    /// The program's mock data for --mock: a small fixed domain with principals, members and access entries.
    /// </summary>
    public static class MockDataGenerator
    {
        /// <summary>
        /// Account appends a RID to this prefix to make each domain account's SID; the well-known
        /// principals use their own fixed SIDs instead.
        /// </summary>
        private const string DomainSid = "S-1-5-21-1004336348-1177238915-682003330";

        /// <summary>
        /// The report's caches receive the principals and memberships. dn becomes the returned
        /// root's distinguished name and the suffix of every child DN.
        /// </summary>
        public static ADObject CreateMockRootObject(Report report, string dn)
        {
            // Keeps the text after the first '=' of each comma-separated part, so
            // "DC=example,DC=local" gives ["example", "local"]. A part without '=' is kept whole,
            // since IndexOf returns -1 and Substring(0) takes everything.
            var labels = dn.Split(',').Select(p => p.Substring(p.IndexOf('=') + 1)).ToArray();
            // The first label upper-cased serves as the NetBIOS name ("EXAMPLE"), and all labels
            // joined with dots serve as the DNS name ("example.local").
            var netBios = labels[0].ToUpperInvariant();
            var dnsDomain = string.Join(".", labels);
            var created = new DateTime(2024, 1, 8, 9, 0, 0);
            // Counts the objects made so far, in call order; Add uses it to give each object its
            // own created and modified dates.
            int objectCount = 0;

            // Principals are made once per SID, as the real walk's principal cache does. A null
            // domain is the mock domain, an empty one a principal without a domain (Everyone).
            ADPrincipal Principal(string sid, string name, ADObjectType type, string? domain = null)
            {
                // GetOrAdd returns the cached principal when the SID is already present, so a
                // later call with the same SID keeps the first name and type. With netBios
                // "EXAMPLE", a null domain gives "EXAMPLE\John Smith" with both domain names set.
                // "NT AUTHORITY" gives "NT AUTHORITY\SELF" with no DNS domain, and "" gives plain
                // "Everyone" with neither domain.
                return report.Cache.PrincipalCache.GetOrAdd(sid, _ => new ADPrincipal
                {
                    SidString = sid,
                    PrincipalName = domain == "" ? name : (domain ?? netBios) + "\\" + name,
                    DisplayName = name,
                    NetBiosDomain = domain == "" ? null : domain ?? netBios,
                    DnsDomain = domain == null ? dnsDomain : null,
                    Type = type
                });
            }
            // The RID is appended to the domain SID, so 512 gives DomainSid + "-512". The domain
            // is left null, so these accounts belong to the mock domain.
            ADPrincipal Account(int rid, string name, ADObjectType type) => Principal(DomainSid + "-" + rid, name, type);

            var administrator = Account(500, "Administrator", ADObjectType.User);
            var domainAdmins = Account(512, "Domain Admins", ADObjectType.Group);
            var domainUsers = Account(513, "Domain Users", ADObjectType.Group);
            var domainComputers = Account(515, "Domain Computers", ADObjectType.Group);
            var enterpriseAdmins = Account(519, "Enterprise Admins", ADObjectType.Group);
            var jsmith = Account(1104, "John Smith", ADObjectType.User);
            var adoe = Account(1105, "Alice Doe", ADObjectType.User);
            var salesManagers = Account(1106, "Sales Managers", ADObjectType.Group);
            var helpdesk = Account(1107, "IT Helpdesk", ADObjectType.Group);
            var ws01 = Account(1108, "WS01$", ADObjectType.Computer);
            var srv01 = Account(1109, "SRV01$", ADObjectType.Computer);
            var everyone = Principal("S-1-1-0", "Everyone", ADObjectType.Group, "");
            var creatorOwner = Principal("S-1-3-0", "CREATOR OWNER", ADObjectType.User, "");
            var self = Principal("S-1-5-10", "SELF", ADObjectType.User, "NT AUTHORITY");
            var authenticatedUsers = Principal("S-1-5-11", "Authenticated Users", ADObjectType.Group, "NT AUTHORITY");
            var system = Principal("S-1-5-18", "SYSTEM", ADObjectType.User, "NT AUTHORITY");
            var administrators = Principal("S-1-5-32-544", "Administrators", ADObjectType.Group, "BUILTIN");
            var accountOperators = Principal("S-1-5-32-548", "Account Operators", ADObjectType.Group, "BUILTIN");

            // A nested member names the group it is a direct member of, as the real flattening does.
            // The principals are shared by every entry point of the report, so a member is added once.
            void Member(ADPrincipal group, ADPrincipal member, GroupMembershipType type, ADPrincipal? via = null)
            {
                // Members are compared by reference, which works because Principal hands back one
                // instance per SID. A repeated group and member pair is skipped, so the first
                // membership type recorded for it stays.
                if (group.GroupMembers.Any(m => m.Principal == member)) return;
                // With via set, ParentGroupName holds the intermediate group's name; Administrator
                // nested in Administrators through Domain Admins records Domain Admins'
                // DomainAndUsername.
                group.GroupMembers.Add(new GroupMember { MembershipType = type, ParentGroupName = (via ?? group).DomainAndUsername, Principal = member });
                // TryAdd leaves an existing entry for the SID in place, so the cache keeps the
                // list passed with the group's first member.
                report.Cache.GroupMembersCache.TryAdd(group.SidString, group.GroupMembers);
            }
            Member(domainAdmins, administrator, GroupMembershipType.Direct);
            Member(enterpriseAdmins, administrator, GroupMembershipType.Direct);
            Member(administrators, domainAdmins, GroupMembershipType.Direct);
            Member(administrators, enterpriseAdmins, GroupMembershipType.Direct);
            // Nested entries are written out here, not derived, so removing one of the Direct
            // memberships above leaves this entry in place.
            Member(administrators, administrator, GroupMembershipType.Nested, domainAdmins);
            Member(salesManagers, jsmith, GroupMembershipType.Direct);
            Member(helpdesk, adoe, GroupMembershipType.Direct);
            Member(helpdesk, salesManagers, GroupMembershipType.Direct);
            Member(helpdesk, jsmith, GroupMembershipType.Nested, salesManagers);
            Member(domainUsers, administrator, GroupMembershipType.Primary);
            Member(domainUsers, jsmith, GroupMembershipType.Primary);
            Member(domainUsers, adoe, GroupMembershipType.Primary);
            Member(domainComputers, ws01, GroupMembershipType.Primary);
            Member(domainComputers, srv01, GroupMembershipType.Primary);

            // Schema targets with their real GUIDs and names.
            var userClass = new ADSchemaEntry { Type = SchemaEntryType.Class, GUID = "bf967aba-0de6-11d0-a285-00aa003049e2", DisplayName = "user" };
            var groupClass = new ADSchemaEntry { Type = SchemaEntryType.Class, GUID = "bf967a9c-0de6-11d0-a285-00aa003049e2", DisplayName = "group" };
            var computerClass = new ADSchemaEntry { Type = SchemaEntryType.Class, GUID = "bf967a86-0de6-11d0-a285-00aa003049e2", DisplayName = "computer" };
            var memberAttribute = new ADSchemaEntry { Type = SchemaEntryType.Attribute, GUID = "bf9679c0-0de6-11d0-a285-00aa003049e2", DisplayName = "member" };
            var phoneAttribute = new ADSchemaEntry { Type = SchemaEntryType.Attribute, GUID = "bf967a49-0de6-11d0-a285-00aa003049e2", DisplayName = "telephoneNumber" };
            var personalInformation = new ADSchemaEntry { Type = SchemaEntryType.PropertySet, GUID = "77b5b886-944a-11d1-aebd-0000f80367c1", DisplayName = "Personal Information" };
            var resetPassword = new ADSchemaEntry { Type = SchemaEntryType.ExtendedRight, GUID = "00299570-246d-11d0-a768-00aa006e0529", DisplayName = "Reset Password" };
            var applyGroupPolicy = new ADSchemaEntry { Type = SchemaEntryType.ExtendedRight, GUID = "edacfd8f-ffb3-11d1-b41d-00a0c968f939", DisplayName = "Apply Group Policy" };
            var dnsHostName = new ADSchemaEntry { Type = SchemaEntryType.ValidatedWrite, GUID = "72e39547-7b18-11d1-adef-00c04fd8d5cd", DisplayName = "Validated write to DNS host name" };

            // Appends one entry to obj's ACL. target and childClass copy their GUID, name and type
            // onto the entry, and all three stay null when they are omitted. The defaults give an
            // explicit allow entry on this object only, and allow: false makes it a deny entry.
            // The rights pass through GenericPermissionsMapper.MapGenericRights and are stored as
            // an int.
            void Ace(ADObject obj, ADPrincipal principal, ActiveDirectoryRights rights, ApplyToType applyTo = ApplyToType.ThisObjectOnly,
                ADSchemaEntry? target = null, ADSchemaEntry? childClass = null, bool inherited = false, bool allow = true)
            {
                obj.ACL.Add(new Permission
                {
                    Principal = principal,
                    RawPermissionsInt = (int)GenericPermissionsMapper.MapGenericRights(rights),
                    IsInherited = inherited,
                    AllowOrDeny = allow,
                    ApplyTo = applyTo,
                    TargetGUID = target?.GUID,
                    TargetDisplayName = target?.DisplayName,
                    TargetType = target?.Type,
                    ChildClassInheritingGUID = childClass?.GUID,
                    ChildClassInheritingDisplayName = childClass?.DisplayName,
                    ChildClassInheritingType = childClass?.Type
                });
            }

            // Every object below the root that inherits gets the root's Enterprise Admins entry.
            ADObject Add(ADObject? parent, string rdn, string objectClass, ADObjectType type, bool inherits = true, bool advanced = false)
            {
                // The root keeps the given dn and ignores rdn. Every other DN is rdn prefixed to
                // the parent's, so Servers gets "OU=Servers,OU=IT," followed by the root DN.
                var objectDn = parent == null ? dn : rdn + "," + parent.DistinguishedName;
                var obj = new ADObject
                {
                    DistinguishedName = objectDn,
                    Path = "LDAP://" + objectDn,
                    ObjectClass = objectClass,
                    ObjectType = type,
                    CreatedDate = created.AddDays(objectCount),
                    ModifiedDate = created.AddDays(objectCount * 3 + 1),
                    InheritsPermissions = inherits,
                    ShowInAdvancedViewOnly = advanced,
                    OwnerDomainAndUsername = domainAdmins.DomainAndUsername,
                    OwnerSID = domainAdmins.SidString
                };
                // The counter rises after the dates are set. The root (count 0) is created at
                // created + 0 days and modified at + 1 day; John Smith, the third object, gets + 2
                // and + 7 days.
                objectCount++;
                if (parent != null)
                {
                    parent.AddChildObject(obj);
                    // This inherited entry is added before the caller's own entries, so it comes
                    // first in each child's ACL. The check is per object, so a child of an object
                    // made with inherits: false would still get one.
                    if (inherits)
                        Ace(obj, enterpriseAdmins, ActiveDirectoryRights.GenericAll, ApplyToType.ThisObjectAndAllChildren, inherited: true);
                }
                return obj;
            }

            // The root has a null parent, so it gets no inherited copy; the next call gives it the
            // explicit Enterprise Admins entry that Add copies to children.
            var root = Add(null, "", "domainDNS", ADObjectType.Domain);
            Ace(root, enterpriseAdmins, ActiveDirectoryRights.GenericAll, ApplyToType.ThisObjectAndAllChildren);
            Ace(root, system, ActiveDirectoryRights.GenericAll);
            Ace(root, authenticatedUsers, ActiveDirectoryRights.GenericRead);
            Ace(root, administrators, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty | ActiveDirectoryRights.ExtendedRight | ActiveDirectoryRights.ListChildren);

            var sales = Add(root, "OU=Sales", "organizationalUnit", ADObjectType.OrgUnit);
            // allow: false makes this a deny entry: Everyone is denied Delete and DeleteTree on
            // the Sales OU itself.
            Ace(sales, everyone, ActiveDirectoryRights.Delete | ActiveDirectoryRights.DeleteTree, allow: false);
            Ace(sales, salesManagers, ActiveDirectoryRights.ListChildren);
            Ace(sales, salesManagers, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.ReadControl);
            Ace(sales, salesManagers, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, ApplyToType.ThisObjectAndSpecificChildClass, phoneAttribute, userClass);
            // This Reset Password entry is limited to user objects; John Smith carries the same
            // entry marked inherited.
            Ace(sales, helpdesk, ActiveDirectoryRights.ExtendedRight, ApplyToType.SpecificClassOnly, resetPassword, userClass);
            var john = Add(sales, "CN=John Smith", "user", ADObjectType.User);
            Ace(john, self, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, target: personalInformation);
            Ace(john, domainUsers, ActiveDirectoryRights.ReadProperty, target: personalInformation);
            // Inherited copies are not computed from the parent but written out by hand with
            // inherited: true, so a change to Sales's entry needs the same change here.
            Ace(john, helpdesk, ActiveDirectoryRights.ExtendedRight, ApplyToType.SpecificClassOnly, resetPassword, userClass, inherited: true);
            var salesGroup = Add(sales, "CN=Sales Managers", "group", ADObjectType.Group);
            Ace(salesGroup, helpdesk, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, target: memberAttribute);

            var it = Add(root, "OU=IT", "organizationalUnit", ADObjectType.OrgUnit);
            Ace(it, helpdesk, ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild, target: userClass);
            Ace(it, domainAdmins, ActiveDirectoryRights.GenericAll, ApplyToType.SpecificClassOnly, computerClass, computerClass);
            var servers = Add(it, "OU=Servers", "organizationalUnit", ADObjectType.OrgUnit);
            Ace(servers, helpdesk, ActiveDirectoryRights.Self, ApplyToType.ChildrenOnly, dnsHostName, computerClass);
            var srv = Add(servers, "CN=SRV01", "computer", ADObjectType.Computer);
            // SRV01's copy of the Servers entry is added by hand in the same way.
            Ace(srv, helpdesk, ActiveDirectoryRights.Self, ApplyToType.ChildrenOnly, dnsHostName, computerClass, inherited: true);
            var alice = Add(it, "CN=Alice Doe", "user", ADObjectType.User);
            Ace(alice, self, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, target: personalInformation);
            var helpdeskGroup = Add(it, "CN=IT Helpdesk", "group", ADObjectType.Group);
            Ace(helpdeskGroup, domainAdmins, ActiveDirectoryRights.GenericRead | ActiveDirectoryRights.GenericWrite);

            // Objects protected like AdminSDHolder's members do not inherit.
            var users = Add(root, "CN=Users", "container", ADObjectType.Container);
            Ace(users, accountOperators, ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild, target: groupClass);
            // inherits: false also stops Add from giving this object the Enterprise Admins copy,
            // so its ACL holds only the two entries written next.
            var admin = Add(users, "CN=Administrator", "user", ADObjectType.User, inherits: false);
            Ace(admin, domainAdmins, ActiveDirectoryRights.GenericAll);
            Ace(admin, self, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, target: personalInformation);
            var adminsGroup = Add(users, "CN=Domain Admins", "group", ADObjectType.Group, inherits: false);
            Ace(adminsGroup, domainAdmins, ActiveDirectoryRights.GenericAll);
            Ace(adminsGroup, authenticatedUsers, ActiveDirectoryRights.GenericRead);
            var usersGroup = Add(users, "CN=Domain Users", "group", ADObjectType.Group);
            Ace(usersGroup, accountOperators, ActiveDirectoryRights.GenericAll);

            var computers = Add(root, "CN=Computers", "container", ADObjectType.Container);
            Ace(computers, accountOperators, ActiveDirectoryRights.CreateChild | ActiveDirectoryRights.DeleteChild, target: computerClass);
            Ace(computers, domainComputers, ActiveDirectoryRights.ListChildren, ApplyToType.ThisObjectAndAllChildren);
            var ws = Add(computers, "CN=WS01", "computer", ADObjectType.Computer);
            Ace(ws, self, ActiveDirectoryRights.Self, target: dnsHostName);
            Ace(ws, creatorOwner, ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty, ApplyToType.ThisObjectAndAllChildren, inherited: true);

            // advanced: true sets ShowInAdvancedViewOnly. The flag is not passed down, so each
            // object below repeats it.
            var systemContainer = Add(root, "CN=System", "container", ADObjectType.Container, advanced: true);
            Ace(systemContainer, authenticatedUsers, ActiveDirectoryRights.GenericRead, ApplyToType.ThisObjectAndAllChildren);
            var policies = Add(systemContainer, "CN=Policies", "container", ADObjectType.Container, advanced: true);
            Ace(policies, domainAdmins, ActiveDirectoryRights.CreateChild);
            // This group policy container gets an Apply Group Policy entry and a hand-made
            // inherited copy of the System container's read entry.
            var gpo = Add(policies, "CN={31B2F340-016D-11D2-945F-00C04FB984F9}", "groupPolicyContainer", ADObjectType.GroupPolicyObject, advanced: true);
            Ace(gpo, authenticatedUsers, ActiveDirectoryRights.ExtendedRight, target: applyGroupPolicy);
            Ace(gpo, authenticatedUsers, ActiveDirectoryRights.GenericRead, ApplyToType.ThisObjectAndAllChildren, inherited: true);
            Ace(gpo, creatorOwner, ActiveDirectoryRights.GenericAll, ApplyToType.ChildrenOnly);

            // This is a separate service with a NullLogger, which discards every message, so the
            // pass writes no log output.
            var security = new SecurityProcessingService(NullLogger<SecurityProcessingService>.Instance);
            // The pass runs only after every object, entry and membership exists, and it is called
            // for the root and each of its descendants.
            foreach (var obj in root.SelfAndDescendants)
                security.PopulateGroupMemberPermissions(obj);
            return root;
        }
    }
}
