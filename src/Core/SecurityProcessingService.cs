/*
 * Reads the access rules on a directory object and turns each one into a Permission whose
 * principal, scope and target are resolved against Active Directory. GetPermissions drives the
 * flow. For each rule, LookupSidDetails translates the SID on DcName, retrying on the local
 * machine after a Win32 error. GetPrincipalDetails then binds over LDAP for names, disabled state
 * and, for groups, members, calling back into LookupSidDetails for each member.
 * PopulateBasicRuleDetails maps inheritance flags and resolves GUIDs through the class, attribute
 * and extended-right lookups. Every lookup reads and fills the dictionaries on
 * SelectedReport.Cache, so SelectedReport, Profile and DcName must be set before any call.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using static ADPermissionsReporter.Models.ADSchemaEntry;
using static ADPermissionsReporter.Utils.NativeSecurity;
using static System.DirectoryServices.ActiveDirectory.ActiveDirectorySchema;

namespace ADPermissionsReporter.Core
{
    /// <summary>
    /// Besides the logger and a fixed class map, all state comes from the settable properties below
    /// and from SelectedReport.Cache, so results are shared by every call made while the same
    /// report is selected.
    /// </summary>
    public class SecurityProcessingService
    {

        private readonly ILogger<SecurityProcessingService> _log;

        /// <summary>
        /// Its Cache holds the class, attribute, extended-right, principal, group-member and
        /// domain-detail dictionaries that every lookup here reads and fills, so it must be set
        /// before any method other than PopulateGroupMemberPermissions runs.
        /// </summary>
        public Report SelectedReport { get; set; }
        /// <summary>
        /// Server name given to the first SID translation attempt and to the NetBIOS-to-DNS domain
        /// controller lookup in GetPrincipalDetails.
        /// </summary>
        public string DcName { get; set; }
        /// <summary>
        /// LDAP path searched for SIDs beginning S-1-5-32-, which are not bound through a domain
        /// looked up from their name.
        /// </summary>
        public string LdapBaseForSidSearch { get; set; }
        /// <summary>
        /// Used as the searched domain name for those S-1-5-32- SIDs, which only appears in log and
        /// exception messages.
        /// </summary>
        public string DomainName { get; set; }
        /// <summary>
        /// Options read during lookups: GetDirectMembers, GetNestedMembers, GetDisplayNames,
        /// GetAccountIsDisabled, UseCredentials and GetCredentials.
        /// </summary>
        public Profile Profile { get; set; }
        /// <summary>
        /// When false, LookupSidDetails never writes to PrincipalCache, though it still returns
        /// cached principals that are already there.
        /// </summary>
        public bool CachePrincipalDetails { get; set; }
        /// <summary>
        /// Together with Profile.GetDirectMembers, marks runs where cached principals must carry
        /// group members; lookups made without members are then kept out of PrincipalCache.
        /// </summary>
        public bool FilterContainsGroupMembershipQuery { get; set; }


        /// <summary>
        /// Maps LDAP schema class names to report object types, matched case-insensitively; any
        /// class not listed becomes Other in GetAdObjectTypeFromSchemaClassName.
        /// </summary>
        private readonly Dictionary<string, ADObjectType> _objectClassTypeMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "computer", ADObjectType.Computer },
            { "contact", ADObjectType.Contact },
            { "container", ADObjectType.Container },
            { "domainDns", ADObjectType.Domain },
            { "group", ADObjectType.Group },
            { "msDS-GroupManagedServiceAccount", ADObjectType.GroupManagedServiceAccount },
            { "groupPolicyContainer", ADObjectType.GroupPolicyObject },
            { "msDS-ManagedServiceAccount", ADObjectType.ManagedServiceAccount },
            { "organizationalUnit", ADObjectType.OrgUnit },
            { "user", ADObjectType.User },
        };


        public SecurityProcessingService(ILogger<SecurityProcessingService> logger)
        {
            _log = logger;
        }


        /// <summary>
        /// Appends one Permission per access rule to adObject.ACL, resolving the principal first
        /// and the rule's scope and target second. A failure on one rule is logged and skips only
        /// that rule; a failure reading the rules at all is logged and leaves the ACL as it was.
        /// </summary>
        public bool GetPermissions(ADObject adObject, ActiveDirectorySecurity deSecurity, DirectoryEntry schemaRoot, DirectoryEntry extRightsRoot)
        {
            try
            {
                _log.LogDebug($@"Getting access control rules for {adObject.DistinguishedName}");
                // Both explicit and inherited rules are requested, with identities given as
                // SecurityIdentifier so each IdentityReference.Value is a SID string rather than
                // an account name.
                var rules = deSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (ActiveDirectoryAccessRule rule in rules)
                {
                    try
                    {
                        var ace = new Permission();
                        // The principal starts out holding only the SID; LookupSidDetails replaces
                        // or fills it.
                        ace.Principal = new ADPrincipal() { SidString = rule.IdentityReference.Value };
                        try
                        {
                            _log.LogDebug($@"Start LookupSidDetails");
                            // A fresh list for each rule means the nested-group guard inside
                            // GetPrincipalDetails spans only this one ACE's lookup; group members
                            // are fetched only when Profile.GetDirectMembers is set.
                            LookupSidDetails(ace, adObject.DistinguishedName, Profile.GetDirectMembers, new List<string>());
                        }
                        catch (Exception ex)
                        {
                            // A failed principal lookup does not drop the rule; the ACE is still
                            // recorded with whatever the principal holds at this point.
                            _log.LogError(ex, $@"Error looking up details for SID {ace.Principal.SidString}");
                        }

                        // Reads only the rule and the schema, not the principal, so it works even
                        // when the SID lookup failed.
                        PopulateBasicRuleDetails(ace, rule, schemaRoot, extRightsRoot, adObject.DistinguishedName);

                        adObject.ACL.Add(ace);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, $@"Error processing access control entry for {rule.IdentityReference.Value} on object {adObject.DistinguishedName}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $@"Error getting permissions ACL");
            }

            // Every path ends here with false, so success or failure shows only in the log and in
            // what was added to adObject.ACL.
            return false;
        }

        /// <summary>
        /// Gives each member of a group ACE its own copy of that ACE, flagged IsGroupMember and
        /// stored in the group ACE's GroupMemberPermissions rather than in adObject.ACL. Members
        /// exist only if the principal was looked up with group members, so this belongs after
        /// GetPermissions. When nested members were flattened, each nested member gets a copy too.
        /// </summary>
        public void PopulateGroupMemberPermissions(ADObject adObject)
        {
            // A null or empty ACL has nothing to expand.
            if (adObject.ACL == null || adObject.ACL.Count == 0)
            {
                return;
            }

            foreach (var ace in adObject.ACL)
            {
                if (ace.HasGroupMembers)
                {
                    foreach (var member in ace.Principal.GroupMembers)
                    {
                        // Only the principal comes from the member; rights, allow or deny, scope,
                        // inheritance and target are copied from the group ACE, so the member
                        // appears to hold exactly the group's right.
                        var memberAce = new Permission
                        {
                            Principal = member.Principal,
                            AllowOrDeny = ace.AllowOrDeny,
                            RawPermissionsInt = ace.RawPermissionsInt,
                            ApplyTo = ace.ApplyTo,
                            ApplyToDirectChildrenOnly = ace.ApplyToDirectChildrenOnly,
                            IsInherited = ace.IsInherited,
                            TargetGUID = ace.TargetGUID,
                            TargetDisplayName = ace.TargetDisplayName,
                            TargetType = ace.TargetType,
                            ChildClassInheritingGUID = ace.ChildClassInheritingGUID,
                            ChildClassInheritingDisplayName = ace.ChildClassInheritingDisplayName,
                            ChildClassInheritingType = ace.ChildClassInheritingType,
                            ObjectType = ace.ObjectType,
                            IsGroupMember = true
                        };

                        ace.GroupMemberPermissions.Add(memberAce);
                    }
                }
            }
        }


        /// <summary>
        /// Resolves the security descriptor's owner SID and stores its DomainAndUsername and SID
        /// string on the object. Failures are logged and leave the owner fields unset.
        /// </summary>
        public void PopulateOwner(ADObject adObject, ActiveDirectorySecurity objectSecurityInfo)
        {
            try
            {
                var ownerPermEntry = new Permission();
                ownerPermEntry.Principal = new ADPrincipal() { SidString = objectSecurityInfo.GetOwner(typeof(SecurityIdentifier)).Value };
                // Group members are never fetched for the owner. The null list is not touched,
                // because GetPrincipalDetails reads it only when members are requested. In runs
                // that need members, this member-less result is also kept out of PrincipalCache,
                // so it cannot later stand in for an ACE lookup.
                LookupSidDetails(ownerPermEntry, adObject.DistinguishedName, false, null);
                adObject.OwnerDomainAndUsername = ownerPermEntry.Principal.DomainAndUsername;
                adObject.OwnerSID = ownerPermEntry.Principal.SidString;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $@"Error getting owner details for {adObject.DistinguishedName}");
            }
        }


        public void PopulateBasicRuleDetails(Permission ace, ActiveDirectoryAccessRule rule, DirectoryEntry schemaRoot, DirectoryEntry extRightsRoot, string currentLdapPath)
        {
            // The rights are passed through GenericPermissionsMapper before being stored as an
            // int.
            ace.RawPermissionsInt = (int)GenericPermissionsMapper.MapGenericRights(rule.ActiveDirectoryRights);
            ace.IsInherited = rule.IsInherited;
            // True means Allow; any other AccessControlType gives false.
            ace.AllowOrDeny = rule.AccessControlType == AccessControlType.Allow;
            // Children and SelfAndChildren reach only immediate children, which this flag records;
            // All and Descendents reach every level below the object.
            ace.ApplyToDirectChildrenOnly = rule.InheritanceType == ActiveDirectorySecurityInheritance.Children || rule.InheritanceType == ActiveDirectorySecurityInheritance.SelfAndChildren;

            // A non-empty InheritedObjectType limits inheritance to one child class. For example,
            // InheritanceType All with such a GUID gives ThisObjectAndSpecificChildClass, while
            // Descendents, Children or None gives SpecificClassOnly.
            if (rule.InheritedObjectType != Guid.Empty)
            {
                ace.ApplyTo = (rule.InheritanceType == ActiveDirectorySecurityInheritance.All || rule.InheritanceType == ActiveDirectorySecurityInheritance.SelfAndChildren) ? ApplyToType.ThisObjectAndSpecificChildClass : ApplyToType.SpecificClassOnly;
                // The child class GUID is resolved through the cached schema search; a null entry
                // would leave the child-class fields untouched.
                ADSchemaEntry schemaEntry = GetClassFromSchemaGuid(rule.InheritedObjectType.ToString(), schemaRoot, currentLdapPath);
                if (schemaEntry != null)
                {
                    ace.ChildClassInheritingGUID = schemaEntry.GUID;
                    ace.ChildClassInheritingDisplayName = schemaEntry.DisplayName;
                    ace.ChildClassInheritingType = schemaEntry.Type;
                }
            }
            else if (rule.InheritanceType == ActiveDirectorySecurityInheritance.All || rule.InheritanceType == ActiveDirectorySecurityInheritance.SelfAndChildren)
            {
                // Without a child-class GUID, the inheritance type alone picks the scope. Each of
                // the five ActiveDirectorySecurityInheritance values lands in exactly one of these
                // three branches.
                ace.ApplyTo = ApplyToType.ThisObjectAndAllChildren;
            }
            else if (rule.InheritanceType == ActiveDirectorySecurityInheritance.None)
            {
                ace.ApplyTo = ApplyToType.ThisObjectOnly;
            }
            else if (rule.InheritanceType == ActiveDirectorySecurityInheritance.Children || rule.InheritanceType == ActiveDirectorySecurityInheritance.Descendents)
            {
                ace.ApplyTo = ApplyToType.ChildrenOnly;
            }

            // No ObjectType GUID means the right covers the whole object, so there is no target to
            // name and the method ends here.
            if (rule.ObjectType == Guid.Empty)
            {
                return;
            }

            // Look up target details
            if (ace.ContainsPermission(ActiveDirectoryRights.GenericAll))
            {
                // GenericAll is tested first, so an ACE holding it takes this branch even if it
                // also holds the rights tested below. Its ObjectType is read as a class, the scope
                // is forced to SpecificClassOnly, and the child-class fields are overwritten so
                // both sets name the same class.
                ace.ApplyTo = ApplyToType.SpecificClassOnly;
                SetTargetProperties(ace, GetClassFromSchemaGuid(rule.ObjectType.ToString(), schemaRoot, currentLdapPath));
                ace.ChildClassInheritingGUID = ace.TargetGUID;
                ace.ChildClassInheritingDisplayName = ace.TargetDisplayName;
                ace.ChildClassInheritingType = ace.TargetType;
            }
            else if (ace.ContainsPermission(ActiveDirectoryRights.WriteProperty) ||
                ace.ContainsPermission(ActiveDirectoryRights.ReadProperty))
            {
                // Property rights come next and take precedence over child and extended rights.
                // For example, ReadProperty together with CreateChild is resolved as an attribute,
                // with a fallback to the extended-rights lookup inside GetAttributeFromGuid.
                SetTargetProperties(ace, GetAttributeFromGuid(rule.ObjectType.ToString(), schemaRoot, extRightsRoot, currentLdapPath));
            }
            else if (ace.ContainsPermission(ActiveDirectoryRights.CreateChild) ||
                     ace.ContainsPermission(ActiveDirectoryRights.DeleteChild))
            {
                // Create and delete child rights name a class of child object, so the GUID goes to
                // the class lookup.
                SetTargetProperties(ace, GetClassFromSchemaGuid(rule.ObjectType.ToString(), schemaRoot, currentLdapPath));
            }
            else if (ace.ContainsPermission(ActiveDirectoryRights.ExtendedRight) ||
                     ace.ContainsPermission(ActiveDirectoryRights.Self))
            {
                // ExtendedRight and Self GUIDs are tried as attributes first, then as extended
                // rights. When no branch matches, the target fields stay unset.
                SetTargetProperties(ace, GetAttributeFromGuid(rule.ObjectType.ToString(), schemaRoot, extRightsRoot, currentLdapPath));
            }
        }

        /// <summary>
        /// Copies the GUID, name and type from a schema entry; a null entry leaves the target
        /// fields as they were.
        /// </summary>
        private void SetTargetProperties(Permission perm, ADSchemaEntry schemaEntry)
        {
            if (schemaEntry != null)
            {
                perm.TargetGUID = schemaEntry.GUID;
                perm.TargetDisplayName = schemaEntry.DisplayName;
                perm.TargetType = schemaEntry.Type;
            }
        }

        /// <summary>
        /// Resolves a schemaIDGUID to the lDAPDisplayName of a classSchema object, memoised per
        /// GUID string in ClassCache. The entry built here always has Type Class and the GUID, but
        /// DisplayName is set only when exactly one classSchema object matches and carries that
        /// attribute. Misses and errors are cached as well, so a GUID is searched again only if two
        /// callers pass the cache check before either adds it.
        /// </summary>
        public ADSchemaEntry GetClassFromSchemaGuid(string guid, DirectoryEntry schemaRoot, string currentLdapPath)
        {
            if (SelectedReport.Cache.ClassCache.TryGetValue(guid, out var cachedClassDetails))
            {
                return cachedClassDetails;
            }

            var entry = new ADSchemaEntry { Type = SchemaEntryType.Class, GUID = guid };

            try
            {
                using (var deSearcher = new DirectorySearcher(schemaRoot))
                {
                    deSearcher.PageSize = 1000;
                    // schemaIDGUID is stored as binary, so the GUID string is first converted by
                    // DomainSearcher.GetGuidLdapQuery before it goes into the filter.
                    deSearcher.Filter = "(&(objectClass=classSchema)(schemaIDGUID=" + DomainSearcher.GetGuidLdapQuery(guid) + "))";
                    deSearcher.PropertiesToLoad.Add("lDAPDisplayName");
                    using (var result = deSearcher.FindAll())
                    {
                        // Zero or several matches leave DisplayName unset and are logged only at
                        // debug level.
                        if (result != null && result.Count == 1)
                        {
                            if (result[0].Properties.Contains("lDAPDisplayName"))
                            {
                                entry.DisplayName = Convert.ToString(result[0].Properties["lDAPDisplayName"][0]);
                            }
                        }
                        else
                        {
                            _log.LogDebug($@"Error looking up class name for GUID {guid}: No class with schemaIDGUID {guid} could be found (or more than one entry was found)");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $@"Error looking up class name for GUID {guid}");
            }

            // TryAdd keeps whichever entry reached the cache first; this call still returns its
            // own entry.
            SelectedReport.Cache.ClassCache.TryAdd(guid, entry);

            return entry;
        }



        /// <summary>
        /// Looks up a controlAccessRight by rightsGuid under the extended-rights root, memoised in
        /// ExtendedRightsCache including misses and errors. The entry starts as Type ExtendedRight;
        /// when validAccesses is present, GetSchemaEntryTypeFromValidAccesses replaces the type
        /// with one derived from that value.
        /// </summary>
        public ADSchemaEntry GetExtendedRightFromGuid(string guid, DirectoryEntry extRightsRoot, string currentLdapPath)
        {
            if (SelectedReport.Cache.ExtendedRightsCache.TryGetValue(guid, out var cachedExtendedRight))
            {
                return cachedExtendedRight;
            }

            var entry = new ADSchemaEntry { Type = SchemaEntryType.ExtendedRight, GUID = guid };

            try
            {
                using (var deSearcher = new DirectorySearcher(extRightsRoot))
                {
                    deSearcher.PageSize = 1000;
                    // rightsGuid holds the GUID as text, so the plain string goes into the filter
                    // without the conversion used for schemaIDGUID.
                    deSearcher.Filter = "(&(objectClass=controlAccessRight)(rightsGuid=" + guid + "))";
                    deSearcher.PropertiesToLoad.Add("displayName");
                    deSearcher.PropertiesToLoad.Add("validAccesses");
                    using (var result = deSearcher.FindAll())
                    {
                        // As with classes, only a single match fills the entry; otherwise it keeps
                        // its default name and type.
                        if (result != null && result.Count == 1)
                        {
                            if (result[0].Properties.Contains("displayName"))
                            {
                                entry.DisplayName = Convert.ToString(result[0].Properties["displayName"][0]);
                            }

                            if (result[0].Properties.Contains("validAccesses"))
                            {
                                entry.Type = GetSchemaEntryTypeFromValidAccesses(Convert.ToInt32(result[0].Properties["validAccesses"][0]));
                            }

                        }
                        else
                        {
                            _log.LogDebug($@"Error looking up extended right name for GUID {guid}: No extended right with rightsGuid {guid} could be found (or more than one entry was found)");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $@"Error looking up extended right name for GUID {guid}");
            }

            SelectedReport.Cache.ExtendedRightsCache.TryAdd(guid, entry);

            return entry;
        }

        /// <summary>
        /// Resolves a GUID from property, extended or Self rights, first as an attributeSchema
        /// schemaIDGUID and then as an extended right. Both AttributeCache and ExtendedRightsCache
        /// are checked before searching, so a GUID already known as either kind returns at once.
        /// </summary>
        public ADSchemaEntry GetAttributeFromGuid(string guid, DirectoryEntry schemaRoot, DirectoryEntry extRightsRoot, string currentLdapPath)
        {
            if (SelectedReport.Cache.AttributeCache.TryGetValue(guid, out var cachedAttributeEntry))
            {
                return cachedAttributeEntry;
            }

            if (SelectedReport.Cache.ExtendedRightsCache.TryGetValue(guid, out cachedAttributeEntry))
            {
                return cachedAttributeEntry;
            }

            var entry = new ADSchemaEntry { Type = SchemaEntryType.Attribute, GUID = guid };
            // Becomes true only on exactly one attributeSchema match. A thrown search also leaves
            // it false and sends the GUID on to the extended-rights lookup.
            bool resultFound = false;

            try
            {
                using (var deSearcher = new DirectorySearcher(schemaRoot))
                {
                    deSearcher.PageSize = 1000;
                    deSearcher.Filter = "(&(objectClass=attributeSchema)(schemaIDGUID=" + DomainSearcher.GetGuidLdapQuery(guid) + "))";
                    deSearcher.PropertiesToLoad.Add("lDAPDisplayName");
                    using (var result = deSearcher.FindAll())
                    {
                        if (result != null && result.Count == 1)
                        {
                            resultFound = true;
                            if (result[0].Properties.Contains("lDAPDisplayName"))
                            {
                                entry.DisplayName = Convert.ToString(result[0].Properties["lDAPDisplayName"][0]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $@"Error looking up attribute name for GUID {guid}");
            }

            if (resultFound)
            {
                // Only a successful attribute match is cached here; the branch below decides what
                // a miss leaves in the caches.
                SelectedReport.Cache.AttributeCache.TryAdd(guid, entry);
                return entry;
            }
            else
            {
                // GetExtendedRightFromGuid caches its own result in ExtendedRightsCache, whether
                // or not it found anything.
                var extendedRight = GetExtendedRightFromGuid(guid, extRightsRoot, currentLdapPath);
                // This is a case-sensitive comparison of the extended right's DisplayName with the
                // GUID string. When they are equal, the attribute entry is cached in
                // AttributeCache and returned instead of the extended right. That entry has Type
                // Attribute, and its name was not set here.
                if (string.Compare(extendedRight.DisplayName, entry.GUID, false) == 0)
                {
                    SelectedReport.Cache.AttributeCache.TryAdd(guid, entry);
                    return entry;
                }
                else
                {
                    // Otherwise the extended-right entry is returned; later calls find it through
                    // the ExtendedRightsCache check above.
                    return extendedRight;
                }
            }
        }

        /// <summary>
        /// Fills CurrentPermissionEntry.Principal for its SID, swapping in a cached or newly built
        /// ADPrincipal. A PrincipalCache hit returns at once. Otherwise the SID is translated on
        /// DcName, and retried on the local machine only after a Win32Exception with a non-zero
        /// code. A successful translation is then passed to GetPrincipalDetails. This method is
        /// re-entered from GetPrincipalDetails for each group member, and NestedGroupMemberSids is
        /// shared across that recursion.
        /// </summary>
        private void LookupSidDetails(Permission CurrentPermissionEntry, string LdapPath, bool GetGroupMembers, List<string> NestedGroupMemberSids)
        {
            if (SelectedReport.Cache.PrincipalCache.ContainsKey(CurrentPermissionEntry.Principal.SidString))
            {
                // A hit replaces the principal with the cached one, including any group members it
                // was cached with, and skips every lookup below.
                CurrentPermissionEntry.Principal = SelectedReport.Cache.PrincipalCache[CurrentPermissionEntry.Principal.SidString];
                _log.LogDebug(@"SID " + CurrentPermissionEntry.Principal.SidString + " was translated to principal name " + CurrentPermissionEntry.Principal.PrincipalName + " (found in principal details cache)");
                return;
            }

            _log.LogDebug(@"SID " + CurrentPermissionEntry.Principal.SidString + " was not found in cache, attempting lookup...");

            // The principal starts as unresolved; only a successful translation below clears the
            // flag.
            CurrentPermissionEntry.Principal.NameCannotBeResolved = true;

            SecurityPrincipalInfo securityPrincipal = null;
            int SidTranslationStatus = 0;

            try
            {
                securityPrincipal = NativeSecurity.TranslateSidToPrincipal(new SecurityIdentifier(CurrentPermissionEntry.Principal.SidString), DcName);
                CurrentPermissionEntry.Principal.NameCannotBeResolved = false;
            }
            catch (Win32Exception ex)
            {
                // Only Win32 failures record a status, so only they trigger the local-machine
                // retry; any other exception goes straight to the unresolved path.
                SidTranslationStatus = ex.NativeErrorCode;
                _log.LogError(ex, "Error encountered whilst translating SID on LDAP server " + DcName + " : " + ex.Message + " (error code " + Convert.ToString(ex.NativeErrorCode) + "). SID being translated: " + CurrentPermissionEntry.Principal.SidString + " . Encountered in ACL for object: " + LdapPath + " - this error will not be shown again for this SID");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to translate " + CurrentPermissionEntry.Principal.SidString + " to principal name: " + ex.Message.Trim() + " - Encountered in ACL for object: " + LdapPath + " - this error will not be shown again for this SID");
            }

            if (SidTranslationStatus != 0)
            {
                _log.LogDebug("Attempting SID lookup on local machine...");
                try
                {
                    // The second attempt passes no server name.
                    securityPrincipal = NativeSecurity.TranslateSidToPrincipal(new SecurityIdentifier(CurrentPermissionEntry.Principal.SidString));
                    CurrentPermissionEntry.Principal.NameCannotBeResolved = false;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to translate " + CurrentPermissionEntry.Principal.SidString + " to principal name on local machine: " + ex.Message.Trim() + " - Encountered in ACL for object: " + LdapPath + " - this error will not be shown again for this SID");
                }
            }

            // When resolved, the richer principal from GetPrincipalDetails replaces this one. If
            // that call throws, details stays null and only the translated name is kept.
            if (!CurrentPermissionEntry.Principal.NameCannotBeResolved)
            {
                _log.LogDebug("SID lookup successful. SID = " + securityPrincipal.Sid.Value + ", Name = " + securityPrincipal.Domain + "\\" + securityPrincipal.Name + ", Type = " + securityPrincipal.Type.ToString());
                ADPrincipal details = null;
                try
                {
                    details = GetPrincipalDetails(securityPrincipal, LdapPath, GetGroupMembers, NestedGroupMemberSids);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to get additional details for " + CurrentPermissionEntry.Principal.SidString + " : " + ex.Message.Trim());
                }
                if (details != null)
                {
                    CurrentPermissionEntry.Principal = details;
                }
                else
                {
                    CurrentPermissionEntry.Principal.PrincipalName = String.IsNullOrEmpty(securityPrincipal.Domain) ? securityPrincipal.Name : securityPrincipal.Domain + "\\" + securityPrincipal.Name;
                    CurrentPermissionEntry.Principal.DisplayName = CurrentPermissionEntry.Principal.PrincipalName;
                }
            }
            else
            {
                // An unresolved SID is reported by the SID string itself, used as both name and
                // display name, with type Unknown.
                CurrentPermissionEntry.Principal.PrincipalName = CurrentPermissionEntry.Principal.SidString;
                CurrentPermissionEntry.Principal.DisplayName = CurrentPermissionEntry.Principal.SidString;
                CurrentPermissionEntry.Principal.Type = ADObjectType.Unknown;
                _log.LogDebug($@"Can't get principal details for SID {CurrentPermissionEntry.Principal.SidString} as the SID could not be resolved to a security principal name");
            }

            if (CachePrincipalDetails)
            {
                // A run that needs group members (direct members in the profile, or a
                // group-membership filter) skips caching when this lookup did not fetch them.
                // Otherwise the cache check at the top could later hand a member-less principal to
                // an ACE lookup that needs members.
                if ((Profile.GetDirectMembers || FilterContainsGroupMembershipQuery) && !GetGroupMembers)
                {
                    return;
                }
                // The SID may already have been cached by another lookup in the meantime; in that
                // case the entry already there is kept.
                if (SelectedReport.Cache.PrincipalCache.ContainsKey(CurrentPermissionEntry.Principal.SidString))
                {
                    return;
                }
                SelectedReport.Cache.PrincipalCache.TryAdd(CurrentPermissionEntry.Principal.SidString, CurrentPermissionEntry.Principal);
            }
        }


        /// <summary>
        /// Case-insensitive lookup in _objectClassTypeMap; an unlisted class such as
        /// foreignSecurityPrincipal gives Other.
        /// </summary>
        private ADObjectType GetAdObjectTypeFromSchemaClassName(string objectClass)
        {
            if (!_objectClassTypeMap.TryGetValue(objectClass, out var type))
                return ADObjectType.Other;

            return type;
        }

        /// <summary>
        /// Depth-first walk that appends each principal below Root to FullMemberList as a Nested
        /// member, with ParentGroupName set to the group it was found in. AlreadyCollectedSids is
        /// shared across the whole walk. A principal whose SID is already present is skipped
        /// together with everything below it, which stops cycles between groups. IgnoreRoot keeps
        /// the starting group itself out of the list.
        /// </summary>
        private void FlattenGroupMembers(ADPrincipal Root, string ParentName, bool IgnoreRoot, List<GroupMember> FullMemberList, HashSet<string> AlreadyCollectedSids)
        {
            if (!IgnoreRoot)
            {
                if (AlreadyCollectedSids.Contains(Root.SidString))
                {
                    return;
                }

                var currentRoot = new GroupMember()
                {
                    MembershipType = GroupMember.GroupMembershipType.Nested,
                    ParentGroupName = ParentName,
                    Principal = Root
                };

                FullMemberList.Add(currentRoot);
                AlreadyCollectedSids.Add(Root.SidString);
            }

            // A null member list ends this branch; an empty one ends it through the loop below.
            if (Root.GroupMembers == null)
            {
                return;
            }

            foreach (var member in Root.GroupMembers)
            {
                // Children record this Root's DomainAndUsername as their parent.
                FlattenGroupMembers(member.Principal, Root.DomainAndUsername, false, FullMemberList, AlreadyCollectedSids);
            }
        }

        /// <summary>
        /// Builds a new ADPrincipal from a translated SID. Name and type come from the translation,
        /// and a few well-known SIDs get fixed types. Only SIDs starting with S-1-5-21- or
        /// S-1-5-32- are then searched in AD, by objectSid or sidHistory, for display name,
        /// disabled flag and group members. Any failure in that AD part is logged by the outer
        /// catch, and the partly filled principal is still returned.
        /// </summary>
        private ADPrincipal GetPrincipalDetails(SecurityPrincipalInfo PrincipalBasicInfo, string CurrentLdapPath, bool GetGroupMembers, List<string> NestedGroupSids)
        {
            _log.LogDebug("##GetPrincipalDetails for " + PrincipalBasicInfo.DisplayName);

            var principalDetails = new ADPrincipal()
            {
                SidString = PrincipalBasicInfo.Sid.Value,
                NameCannotBeResolved = false
            };

            // Populate name
            if (!string.IsNullOrEmpty(PrincipalBasicInfo.Domain))
            {
                principalDetails.NetBiosDomain = PrincipalBasicInfo.Domain;
                principalDetails.PrincipalName = PrincipalBasicInfo.Domain + "\\" + PrincipalBasicInfo.Name;
            }
            else
            {
                principalDetails.PrincipalName = PrincipalBasicInfo.Name;
            }

            if (principalDetails.PrincipalName.Contains("\\"))
            {
                if (String.IsNullOrEmpty(principalDetails.NetBiosDomain))
                    principalDetails.NetBiosDomain = principalDetails.PrincipalName.Split('\\')[0];
                principalDetails.DisplayName = principalDetails.PrincipalName.Split('\\')[1];
            }
            else
                principalDetails.DisplayName = principalDetails.PrincipalName;

            // Populate object type
            principalDetails.Type =
                    PrincipalBasicInfo.Type == SecurityPrincipalInfo.SidType.Computer ? ADObjectType.Computer :
                    PrincipalBasicInfo.Type == SecurityPrincipalInfo.SidType.Group ? ADObjectType.Group :
                    PrincipalBasicInfo.Type == SecurityPrincipalInfo.SidType.User ? ADObjectType.User : ADObjectType.Other;

            // Special objects outside of AD
            if (PrincipalBasicInfo.Sid.IsWellKnown(WellKnownSidType.LocalSystemSid))
            {
                // The translated SID type has already been mapped to Computer, Group, User or
                // Other. These well-known SIDs then override it: LocalSystem, CreatorOwner,
                // NetworkService and LocalService count as users, while World and
                // EnterpriseControllers count as groups.
                principalDetails.Type = ADObjectType.User;
            }
            else if (PrincipalBasicInfo.Sid.IsWellKnown(WellKnownSidType.WorldSid))
            {
                principalDetails.Type = ADObjectType.Group;
            }
            else if (PrincipalBasicInfo.Sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid))
            {
                principalDetails.Type = ADObjectType.User;
            }
            else if (PrincipalBasicInfo.Sid.IsWellKnown(WellKnownSidType.NetworkServiceSid))
            {
                principalDetails.Type = ADObjectType.User;
            }
            else if (PrincipalBasicInfo.Sid.IsWellKnown(WellKnownSidType.LocalServiceSid))
            {
                principalDetails.Type = ADObjectType.User;
            }
            else if (PrincipalBasicInfo.Sid.IsWellKnown(WellKnownSidType.EnterpriseControllersSid))
            {
                principalDetails.Type = ADObjectType.Group;
            }

            // S-1-5-32- SIDs belong to the BUILTIN domain. They are searched under
            // LdapBaseForSidSearch rather than through a domain controller found from their domain
            // name.
            var isBuiltInLocalGroup = principalDetails.SidString.StartsWith(@"S-1-5-32-");

            // Get more details from within AD if it's an AD account
            if (isBuiltInLocalGroup || principalDetails.SidString.StartsWith(@"S-1-5-21-"))
            {
                try
                {
                    // Without display names or group members requested, the method stops before
                    // any bind. Profile.GetAccountIsDisabled alone therefore does not load the
                    // disabled state.
                    if (!Profile.GetDisplayNames
                        && !GetGroupMembers)
                    {
                        _log.LogDebug("##GetPrincipalDetails DONE for " + PrincipalBasicInfo.DisplayName);
                        return principalDetails;
                    }

                    string LdapDomainPath = String.Empty;
                    string searchedDomainName = String.Empty;
                    if (isBuiltInLocalGroup)
                    {
                        _log.LogDebug($@"{PrincipalBasicInfo.DisplayName} - Account is isBuiltInLocalGroup because SID starts with S-1-5-32");
                        // Both values come from the service's properties, so every built-in group
                        // is searched in the same place.
                        LdapDomainPath = LdapBaseForSidSearch;
                        searchedDomainName = DomainName;
                    }
                    else if (!string.IsNullOrEmpty(PrincipalBasicInfo.Domain))
                    {
                        _log.LogDebug("Getting additional details for account " + principalDetails.PrincipalName + " from domain " + PrincipalBasicInfo.Domain);

                        NativeNetwork.DomainControllerInfo domainInfo;

                        // Domain details are cached by NetBIOS name. A freshly fetched result gets
                        // Flags 0, so the reachability probe below runs for it.
                        if (SelectedReport.Cache.DomainDetailsCache.ContainsKey(PrincipalBasicInfo.Domain))
                        {
                            domainInfo = SelectedReport.Cache.DomainDetailsCache[PrincipalBasicInfo.Domain];
                            _log.LogDebug($@"Completed domain details lookup for domain " + principalDetails.NetBiosDomain + " - found in cache");
                        }
                        else
                        {
                            domainInfo = NativeNetwork.GetDomainControllerFromNetbiosDomainName(PrincipalBasicInfo.Domain, DcName);
                            // Default to no flags
                            domainInfo.Flags = 0;
                            if (!SelectedReport.Cache.DomainDetailsCache.ContainsKey(PrincipalBasicInfo.Domain))
                            {
                                SelectedReport.Cache.DomainDetailsCache.TryAdd(PrincipalBasicInfo.Domain, domainInfo);
                            }
                        }
                        if (domainInfo == null)
                        {
                            throw new ApplicationException("Unable to get details from account " + PrincipalBasicInfo.Name + " as the DNS domain name for domain " + principalDetails.NetBiosDomain + " could not be found");
                        }
                        _log.LogDebug($@"DNS domain details for domain " + principalDetails.NetBiosDomain + " : DNS Domain Name = " + domainInfo.DomainName + " , DC Name = " + domainInfo.DomainControllerName + " , DC IP = " + domainInfo.DomainControllerAddress);
                        principalDetails.DnsDomain = domainInfo.DomainName;

                        searchedDomainName = domainInfo.DomainName;
                        // The bind target defaults to the DNS domain name and changes only when
                        // the probe sets Flags to 2.
                        string ldapServerName = domainInfo.DomainName;

                        // Binding the Domain object is only a probe of whether the DNS name is
                        // reachable. The object is disposed at once, and the outcome is recorded
                        // only in Flags.
                        if (domainInfo.Flags == 0)
                        {
                            // Try to reach domain controller using simple DNS domain name e.g. testdomain.local
                            // then fall back to using domain controller IP address if the domain name is not resolvable.

                            Domain domain = null;
                            try
                            {
                                NetworkCredential credentials = null;
                                if (Profile.UseCredentials)
                                    credentials = Profile.GetCredentials();
                                if (Profile.UseCredentials)
                                    domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainInfo.DomainName, credentials.UserName, credentials.Password));
                                else
                                    domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainInfo.DomainName));
                                domainInfo.Flags = 1; // DNS flag
                            }
                            catch (Exception ex)
                            {
                                domainInfo.Flags = 2; // IP flag, will allow doing lookups etc using IP if needed
                                _log.LogError(ex, $@"Error binding to domain " + domainInfo.DomainName + " using domain name, attempting contact via DC IP address. Error details: " + ex.Message);
                            }
                            finally
                            {
                                domain?.Dispose();
                            }

                        }

                        // Replace target name with DC IP address if the domain is not resolvable using name by DNS
                        if (domainInfo.Flags == 2)
                        {
                            ldapServerName = domainInfo.DomainControllerAddress.Replace(@"\\", string.Empty);
                        }


                        // Get details from AD using LDAP
                        LdapDomainPath = "LDAP://" + ldapServerName + "/DC=" + domainInfo.DomainName.TrimEnd('.').Replace(".", ",DC=");
                    }

                    _log.LogDebug($@"Attempting LDAP bind to " + LdapDomainPath);

                    using DirectoryEntry deRoot = new DirectoryEntry(LdapDomainPath);
                    // Secure requests Windows authentication for the bind. Explicit credentials
                    // are applied only when the profile asks for them and GetCredentials returns
                    // some.
                    deRoot.AuthenticationType = AuthenticationTypes.Secure;
                    if (Profile.UseCredentials)
                    {
                        var EnteredCredentials = Profile.GetCredentials();
                        if (EnteredCredentials != null)
                        {
                            deRoot.Username = EnteredCredentials.UserName;
                            deRoot.Password = EnteredCredentials.Password;
                        }
                    }
                    using (var deSearch = new DirectorySearcher(deRoot))
                    {
                        // Setting PageSize turns on paged results. Extra attributes are loaded
                        // only for the profile options that need them, and sAMAccountName is
                        // loaded only when translation produced no name.
                        deSearch.PageSize = 1000;
                        deSearch.PropertiesToLoad.Add("cn");
                        deSearch.PropertiesToLoad.Add("sAMAccountType");
                        deSearch.PropertiesToLoad.Add("objectSid");
                        deSearch.PropertiesToLoad.Add("objectClass");

                        if (Profile.GetDisplayNames)
                        {
                            deSearch.PropertiesToLoad.Add("displayName");
                            deSearch.PropertiesToLoad.Add("name");
                        }

                        if (Profile.GetAccountIsDisabled)
                        {
                            deSearch.PropertiesToLoad.Add("userAccountControl");
                        }

                        if (String.IsNullOrEmpty(principalDetails.PrincipalName))
                        {
                            deSearch.PropertiesToLoad.Add("sAMAccountName");
                        }

                        // objectSid is binary, so each SID byte is written as a backslash and two
                        // hex digits; for example, leading bytes 01 05 become \01\05.
                        byte[] sidArray = new byte[PrincipalBasicInfo.Sid.BinaryLength];
                        PrincipalBasicInfo.Sid.GetBinaryForm(sidArray, 0);
                        StringBuilder escapedSid = new StringBuilder();
                        foreach (byte b in sidArray)
                        {
                            escapedSid.Append(@"\" + b.ToString("X2"));
                        }

                        // Matching sidHistory as well finds objects that hold this SID there
                        // instead of in objectSid.
                        deSearch.Filter = "(|(objectSid=" + escapedSid + ")(sidHistory=" + escapedSid + "))";

                        _log.LogDebug(PrincipalBasicInfo.DisplayName + " - Searching domain " + searchedDomainName + " with LDAP filter: " + deSearch.Filter);
                        using (var SearchResults = deSearch.FindAll())
                        {
                            // No match aborts the AD part; the outer catch logs it, and the
                            // principal keeps its translated name and type.
                            if (SearchResults == null || SearchResults.Count == 0)
                            {
                                throw new ApplicationException("No object with a SID of " + PrincipalBasicInfo.Sid.Value + " could be found in the domain " + searchedDomainName);
                            }

                            SearchResult ChosenPrincipal = null;
                            // With several matches, the first result that is not a
                            // foreignSecurityPrincipal is used. If every result is one, the last
                            // one seen is used.
                            if (SearchResults.Count > 1)
                            {
                                _log.LogDebug(PrincipalBasicInfo.DisplayName + " - Found more than one object with this SID, checking for foreign security principals...");
                                foreach (SearchResult result in SearchResults)
                                {
                                    Boolean IsForeignSecurityPrincipal = false;
                                    if (result.Properties.Contains("objectClass"))
                                    {
                                        foreach (object objectClass in result.Properties["objectClass"])
                                        {
                                            if (string.Equals(Convert.ToString(objectClass), "foreignSecurityPrincipal", StringComparison.OrdinalIgnoreCase))
                                            {
                                                IsForeignSecurityPrincipal = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (!IsForeignSecurityPrincipal)
                                    {
                                        _log.LogDebug(PrincipalBasicInfo.DisplayName + " - This object is not a foreign security principal so using this object as security principal");
                                        ChosenPrincipal = result;
                                        break;
                                    }
                                    else
                                    {
                                        _log.LogDebug(PrincipalBasicInfo.DisplayName + " - This object is a foreign security principal so using this object as security principal unless a regular security principal is found later in the loop");
                                        ChosenPrincipal = result;
                                    }
                                }
                                if (ChosenPrincipal == null)
                                {
                                    throw new ApplicationException("Multiple objects were found in the domain with the SID " + PrincipalBasicInfo.Sid.Value + " and it was not possible to determine which should be used");
                                }
                            }
                            else
                            {
                                ChosenPrincipal = SearchResults[0];
                            }

                            // Populate objectClass
                            if (principalDetails.Type == ADObjectType.Unknown)
                            {
                                using (var entry = ChosenPrincipal.GetDirectoryEntry())
                                {
                                    principalDetails.Type = GetAdObjectTypeFromSchemaClassName(entry.SchemaClassName);
                                }
                            }

                            // sAMAccountName fills the name only when translation returned none,
                            // the only case in which it was loaded.
                            if (String.IsNullOrEmpty(principalDetails.PrincipalName)
                                && ChosenPrincipal.Properties.Contains("sAMAccountName"))
                            {
                                principalDetails.PrincipalName = Convert.ToString(ChosenPrincipal.Properties["sAMAccountName"][0]);
                            }

                            // A User whose sAMAccountType equals DomainSearcher.COMPUTER_SAM_TYPE
                            // is reclassified as Computer before the disabled check below, which
                            // covers both types.
                            if (principalDetails.Type == ADObjectType.User && ChosenPrincipal.Properties.Contains("sAMAccountType") && Convert.ToInt32(ChosenPrincipal.Properties["sAMAccountType"][0]) == DomainSearcher.COMPUTER_SAM_TYPE)
                            {
                                principalDetails.Type = ADObjectType.Computer;
                            }

                            // displayName wins over name. Missing, blank or whitespace values fall
                            // through and leave the short name set earlier.
                            if (Profile.GetDisplayNames)
                            {
                                if (ChosenPrincipal.Properties.Contains("displayName") && !String.IsNullOrWhiteSpace(Convert.ToString(ChosenPrincipal.Properties["displayName"][0])))
                                {
                                    principalDetails.DisplayName = Convert.ToString(ChosenPrincipal.Properties["displayName"][0]).Trim();
                                }
                                else if (ChosenPrincipal.Properties.Contains("name") && !String.IsNullOrWhiteSpace(Convert.ToString(ChosenPrincipal.Properties["name"][0])))
                                {
                                    principalDetails.DisplayName = Convert.ToString(ChosenPrincipal.Properties["name"][0]).Trim();
                                }
                            }

                            if (Profile.GetAccountIsDisabled)
                            {
                                if (principalDetails.Type == ADObjectType.User || principalDetails.Type == ADObjectType.Computer)
                                {
                                    if (ChosenPrincipal.Properties.Contains("userAccountControl"))
                                    {
                                        int UACFlags = Convert.ToInt32(ChosenPrincipal.Properties["userAccountControl"][0]);
                                        // A value of 0 is treated as unreadable rather than
                                        // enabled, so Disabled is left unchanged. Otherwise bit
                                        // 0x2 decides: 514 (512 | 2) is disabled, while 512 is
                                        // not.
                                        if (UACFlags == 0)
                                        {
                                            _log.LogError($@"{PrincipalBasicInfo.DisplayName} - Can not get account disabled state for {principalDetails.DisplayName}. You may not have permission to read the userAccountControl attribute.");
                                        }
                                        else
                                        {
                                            if ((UACFlags & 0x2) == 0x2) //ACCOUNTDISABLE
                                            {
                                                principalDetails.Disabled = true;
                                            }
                                        }
                                    }
                                }
                            }

                            // Members are fetched only for groups, and only when this lookup was
                            // asked for them. The result is stored per group SID in
                            // GroupMembersCache below.
                            if (principalDetails.Type == ADObjectType.Group && GetGroupMembers)
                            {
                                try
                                {
                                    // A cached list is reused as it stands, already flattened if
                                    // nested members were on when it was built.
                                    if (SelectedReport.Cache.GroupMembersCache.ContainsKey(principalDetails.SidString))
                                    {
                                        principalDetails.GroupMembers = SelectedReport.Cache.GroupMembersCache[principalDetails.SidString];
                                    }
                                    else
                                    {
                                        _log.LogDebug($@"{ PrincipalBasicInfo.DisplayName} - Getting group members from group");

                                        // NestedGroupSids records each group expanded during the
                                        // current top-level lookup. A group met again through
                                        // nesting, including a cycle back to itself, is therefore
                                        // not expanded twice.
                                        if (NestedGroupSids.Contains(principalDetails.SidString))
                                        {
                                            _log.LogDebug($@"{ PrincipalBasicInfo.DisplayName} - Skipping this group as its members have already been processed through other nested group membership");
                                        }
                                        else
                                        {
                                            NestedGroupSids.Add(principalDetails.SidString);
                                            HashSet<string> AlreadyCollectedSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                            try
                                            {
                                                using (var groupEntry = ChosenPrincipal.GetDirectoryEntry())
                                                {
                                                    var memberSids = DomainSearcher.GetGroupMembersSids(groupEntry);
                                                    foreach (var sid in memberSids)
                                                    {
                                                        _log.LogDebug($@"{PrincipalBasicInfo.DisplayName} - Member SID = {sid}");
                                                        var basicMemberPerm = new Permission
                                                        {
                                                            Principal = new ADPrincipal()
                                                            {
                                                                SidString = sid
                                                            }
                                                        };
                                                        // Each member is resolved like any ACE principal.
                                                        // With Profile.GetNestedMembers set, a member group
                                                        // is expanded in turn, sharing NestedGroupSids, so
                                                        // the recursion walks the whole nesting tree.
                                                        LookupSidDetails(basicMemberPerm, CurrentLdapPath, Profile.GetNestedMembers, NestedGroupSids);
                                                        _log.LogDebug($@"{ PrincipalBasicInfo.DisplayName} - Finished SID lookup for member {sid}");
                                                        var memberObj = new GroupMember
                                                        {
                                                            MembershipType = GroupMember.GroupMembershipType.Direct,
                                                            ParentGroupName = principalDetails.DomainAndUsername,
                                                            Principal = basicMemberPerm.Principal
                                                        };
                                                        principalDetails.GroupMembers.Add(memberObj);

                                                        // The set receives the group's own SID, so the
                                                        // flattening below skips any path that leads back to
                                                        // this group.
                                                        AlreadyCollectedSids.Add(principalDetails.SidString);
                                                    }

                                                    _log.LogDebug($@"{PrincipalBasicInfo.DisplayName} - Getting primary group members...");
                                                    // Primary-group members are searched from the same
                                                    // LDAP root and recorded with membership type
                                                    // Primary.
                                                    var primarySids = DomainSearcher.GetGroupPrimaryMembers(deRoot, principalDetails.SidString, true);
                                                    foreach (var sid in primarySids)
                                                    {
                                                        var basicMemberPerm = new Permission
                                                        {
                                                            Principal = new ADPrincipal()
                                                            {
                                                                SidString = sid
                                                            }
                                                        };
                                                        LookupSidDetails(basicMemberPerm, CurrentLdapPath, Profile.GetNestedMembers, NestedGroupSids);
                                                        var memberObj = new GroupMember
                                                        {
                                                            MembershipType = GroupMember.GroupMembershipType.Primary,
                                                            ParentGroupName = principalDetails.DomainAndUsername,
                                                            Principal = basicMemberPerm.Principal
                                                        };
                                                        principalDetails.GroupMembers.Add(memberObj);
                                                        AlreadyCollectedSids.Add(principalDetails.SidString);
                                                    }

                                                }
                                            }
                                            finally
                                            {
                                                // If we are fetching nested members, flatten the list now.
                                                if (Profile.GetNestedMembers &&
                                                    principalDetails.GroupMembers != null)
                                                {
                                                    // This runs in finally, so a partial member list is
                                                    // still flattened if fetching fails midway. Direct
                                                    // and primary entries go in first, then
                                                    // FlattenGroupMembers appends every member again as
                                                    // Nested, plus deeper members. GroupBy keeps the
                                                    // first entry per SID, so direct and primary types
                                                    // survive. Example: group G with direct member A,
                                                    // whose member is B, yields A as Direct and B as
                                                    // Nested with parent A.
                                                    var membersFlat = new List<GroupMember>();
                                                    membersFlat.AddRange(principalDetails.GroupMembers);
                                                    FlattenGroupMembers(principalDetails, principalDetails.DomainAndUsername, true, membersFlat, AlreadyCollectedSids);
                                                    try
                                                    {
                                                        // remove any duplicates
                                                        var finalMemberList = membersFlat.GroupBy(m => m.Principal.SidString, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                                                        principalDetails.GroupMembers = finalMemberList;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // On failure GroupMembers keeps the list built
                                                        // above, without the nested members.
                                                        _log.LogError(ex, $@"Failed to remove duplicate nested members from group {principalDetails.PrincipalName} due to the following error: {ex.Message.Trim()}");
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    _log.LogError(ex, "Failed to get group members from group " + principalDetails.PrincipalName + " due to the following error: " + ex.Message.Trim());
                                }

                                if (!SelectedReport.Cache.GroupMembersCache.ContainsKey(principalDetails.SidString))
                                {
                                    // The list is stored even when fetching failed, so later
                                    // lookups of this group reuse whatever list it ended with
                                    // instead of searching again.
                                    SelectedReport.Cache.GroupMembersCache.TryAdd(principalDetails.SidString, principalDetails.GroupMembers);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the AD part ends here, and the principal built so far, with
                    // its translated name and type, is still returned.
                    _log.LogError(ex, "Failed to get account details from domain account " + principalDetails.PrincipalName + " due to the following error: " + ex.Message.Trim());
                }
            }


            _log.LogDebug("##GetPrincipalDetails DONE for " + PrincipalBasicInfo.DisplayName);

            return principalDetails;
        }
    }
}
