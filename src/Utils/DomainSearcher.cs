/*
 * Static helpers that read Active Directory with System.DirectoryServices. They translate between
 * account name forms, resolve group membership (including accounts that hold a group only as their
 * primary group), read rights from object DACLs and turn raw directory values into dates, SIDs and
 * filter fragments. Most lookups bind a domain DirectoryEntry, run a paged DirectorySearcher with
 * a narrow property list, and dispose the searcher and results through using blocks. String-SID
 * overloads split off the last dash-separated part as the RID and match it against primaryGroupID.
 * Several methods catch any exception and rethrow it as an ApplicationException with a prefixed
 * message.
 */
using ADPermissionsReporter.Models.Microsoft.DomainObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.Security.Principal;
using System.DirectoryServices.ActiveDirectory;

namespace ADPermissionsReporter.Utils
{
    public class DomainSearcher
    {
        /// <summary>
        /// Turns a NetBIOS domain name into its DNS name through NativeNetwork, then does the UPN
        /// lookup in that domain. Note that the callee takes the username first and the domain
        /// second.
        /// </summary>
        public static String GetUserPrincipalNameFromNetbiosName(String NetbiosDomainName, String Username)
        {
            String DnsDomainName = NativeNetwork.GetDnsDomainNameFromNetbiosDomainName(NetbiosDomainName);

            //Pass the DNS name into the next function
            return GetUserPrincipalNameFromSamAccountName(Username, DnsDomainName);
        }

        public static String GetUserPrincipalNameFromSamAccountName(String Username, String DnsDomainName)
        {
            using (DirectoryEntry DomainEntry = new DirectoryEntry("LDAP://" + DnsDomainName))
            {
                using (DirectorySearcher DomainSearcher = new DirectorySearcher(DomainEntry))
                {
                    // A non-zero PageSize makes the searcher use paged results, so large result
                    // sets are not cut off at the server's size limit; the same setting recurs in
                    // the searches below.
                    DomainSearcher.PageSize = 1000;
                    // The username is escaped before it is placed in the filter, so characters
                    // such as '*' or parentheses are matched literally rather than read as filter
                    // syntax.
                    DomainSearcher.Filter = "sAMAccountName=" + Paths.ReplaceLdapFilterValueSpecialChars(Username);
                    // Only the one attribute that gets returned is requested, which keeps each
                    // result small.
                    DomainSearcher.PropertiesToLoad.Add("userPrincipalName");
                    using (SearchResultCollection DomainResults = DomainSearcher.FindAll())
                    {
                        if (DomainResults.Count == 0)
                        {
                            throw new ApplicationException("No account with a username of " + Username + " could be found in the " + DnsDomainName + " domain");
                        }
                        else if (DomainResults.Count == 1)
                        {
                            //Return the UPN
                            return DomainResults[0].Properties.Contains("userPrincipalName") ? Convert.ToString(DomainResults[0].Properties["userPrincipalName"][0]) : String.Empty;
                        }
                        else
                        {
                            throw new ApplicationException("Multiple accounts with a username of " + Username + " were found in the " + DnsDomainName + " domain");
                        }
                    }
                }
            }
        }

        public static String GetNetbiosAccountNameFromUserPrincipalName(String UserPrincipalName)
        {
            //Check we have a valid format of UPN
            if (!UserPrincipalName.Contains("@") || UserPrincipalName.Length <= 2)
            {
                // This guard rejects any value without an '@' and any value of two characters or
                // fewer, such as "a@".
                throw new ArgumentException("User principal name is in an invalid format", "UserPrincipalName");
            }

            // Takes the text between the first and second '@' as the DNS domain that is bound and
            // searched.
            String DnsDomainName = UserPrincipalName.Split('@')[1];
            // The NetBIOS prefix comes from NativeNetwork rather than from the directory entry
            // itself.
            String NetbiosDomainName = NativeNetwork.GetNetbiosDomainNameFromDnsDomainName(DnsDomainName);

            using (DirectoryEntry DomainEntry = new DirectoryEntry("LDAP://" + DnsDomainName))
            {
                using (DirectorySearcher DomainSearcher = new DirectorySearcher(DomainEntry))
                {
                    DomainSearcher.PageSize = 1000;
                    // The whole UPN, escaped, is the filter value, so the match is exact.
                    DomainSearcher.Filter = "userPrincipalName=" + Paths.ReplaceLdapFilterValueSpecialChars(UserPrincipalName);
                    DomainSearcher.PropertiesToLoad.Add("sAMAccountName");

                    using (SearchResultCollection DomainResults = DomainSearcher.FindAll())
                    {
                        if (DomainResults.Count == 0)
                        {
                            throw new ApplicationException("No account with a user principal name of " + UserPrincipalName + " could be found in the " + DnsDomainName + " domain");
                        }
                        else if (DomainResults.Count == 1)
                        {
                            //Return the NetBIOS account name
                            return DomainResults[0].Properties.Contains("sAMAccountName") ? NetbiosDomainName + "\\" + Convert.ToString(DomainResults[0].Properties["sAMAccountName"][0]) : String.Empty;
                        }
                        else
                        {
                            throw new ApplicationException("Multiple accounts with a user principal name of " + UserPrincipalName + " were found in the " + DnsDomainName + " domain");
                        }
                    }
                }
            }
        }

        public const Int32 COMPUTER_SAM_TYPE = 805306369;
        public const Int32 USER_SAM_TYPE = 805306368;
        /// <summary>
        /// Int64.MaxValue is larger than DateTime.MaxValue.ToFileTimeUtc(), so
        /// GetDateFromADInterval maps this value to DateTime.MaxValue.
        /// </summary>
        public const Int64 ACCOUNT_NEVER_EXPIRES = Int64.MaxValue;
        /// <summary>
        /// Compared with ActiveDirectoryAccessRule.ObjectType in UserCanChangePassword to keep only
        /// the rules that carry this GUID. The field is static but not readonly.
        /// </summary>
        private static Guid CHANGE_PASSWORD_GUID = new Guid("{ab721a53-1e2f-11d0-9819-00aa0040529b}");

        /// <summary>
        /// Decides from the object's own DACL. Rules are read as SIDs, both explicit and inherited,
        /// and only those whose ObjectType equals CHANGE_PASSWORD_GUID are kept. The first kept
        /// rule whose identity is S-1-1-0, S-1-5-10 or the account's own SID decides the result:
        /// Allow gives true and Deny gives false. If no such rule exists, the result is false.
        /// </summary>
        public static bool UserCanChangePassword(System.DirectoryServices.SearchResult adObject)
        {
            using (var de = adObject.GetDirectoryEntry())
            {
                // The cast assumes objectSid is present on the entry; otherwise the constructor
                // call fails.
                var sid = new SecurityIdentifier((byte[])de.Properties["objectSid"].Value, 0);
                foreach (var access in de.ObjectSecurity.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)).
                    OfType<ActiveDirectoryAccessRule>().
                    Where(d => d.ObjectType == CHANGE_PASSWORD_GUID))
                {
                    var identity = access.IdentityReference.Value;
                    // Comparison is on SID strings, because the rules were requested with
                    // typeof(SecurityIdentifier) and not as account names.
                    if (identity == "S-1-1-0" || identity == "S-1-5-10" || identity == sid.ToString())
                    {
                        return access.AccessControlType != System.Security.AccessControl.AccessControlType.Deny;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A group counts as empty only when the ADSI Members call yields nothing and, for a domain
        /// group, no account has the group's RID as its primaryGroupID.
        /// </summary>
        public static Boolean IsGroupEmpty(DirectoryEntry Group, Boolean IsLocal)
        {
            //Check to see if the group has any explicity members set
            foreach (Object Member in (IEnumerable)Group.Invoke("Members", null))
            {
                // Any single enumerated member is enough to answer, so the loop never runs past
                // its first item.
                return false;
            }

            if (IsLocal)
            {
                //If the group is a local group then just return true now because the only thing we need to know is if the
                //group has any explicit members; the primary group flag won't be applicable to local groups
                return true;
            }

            //Get the SID for the group for resolving accounts that have it set as the primary group
            var sid = new SecurityIdentifier((byte[])Group.Properties["objectSid"].Value, 0);
            // The domain to search comes from the group's ADsPath through Paths. An unused group
            // returns true, while a group that some account uses as its primary group returns
            // false.
            return !IsGroupUsedAsPrimaryGroup(Paths.GetDomainFromDistinguishedName(Group.Path), sid.Value); //A group marked as the primary group in the organisation is classed as having members
        }

        public static List<String> GetGroupPrimaryMembers(string DomainToSearch, string GroupSid, Boolean ReturnAsSids)
        {
            // Binds the named domain through Domain.GetDomain with a Domain-type DirectoryContext.
            // Both the Domain and its root DirectoryEntry are disposed after the DirectoryEntry
            // overload returns.
            using (var DomainObject = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, DomainToSearch)))
            using (var DomainEntry = DomainObject.GetDirectoryEntry())
            {
                return GetGroupPrimaryMembers(DomainEntry, GroupSid, ReturnAsSids);
            }

        }

        /// <summary>
        /// A string-domain wrapper that binds the domain the same way as
        /// GetGroupPrimaryMembers(string, ...) and delegates.
        /// </summary>
        public static Boolean IsGroupUsedAsPrimaryGroup(String DomainToSearch, String GroupSid)
        {
            using (var DomainObject = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, DomainToSearch)))
            using (var DomainEntry = DomainObject.GetDirectoryEntry())
            {
                return IsGroupUsedAsPrimaryGroup(DomainEntry, GroupSid);
            }
        }

        /// <summary>
        /// Converts the group's binary objectSid to string form and delegates. Errors from the
        /// callee arrive already wrapped and are wrapped once more here.
        /// </summary>
        public static Boolean IsGroupUsedAsPrimaryGroup(DirectoryEntry DomainToSearch, System.DirectoryServices.SearchResult Group)
        {
            try
            {
                if (!Group.Properties.Contains("objectSid"))
                {
                    throw new ApplicationException("No SID found on specified primary group");
                }

                return IsGroupUsedAsPrimaryGroup(DomainToSearch, new SecurityIdentifier((byte[])Group.Properties["objectSid"][0], 0).Value);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error locating accounts that use this group as their primary group: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when at least one object in the domain has primaryGroupID equal to the
        /// group's RID. For example, "S-1-5-21-1-2-3-513" gives the filter "primaryGroupID=513".
        /// </summary>
        public static Boolean IsGroupUsedAsPrimaryGroup(DirectoryEntry DomainToSearch, String GroupSid)
        {
            try
            {
                String[] SidArray = GroupSid.Split('-');
                // A SID string with no '-' at all is rejected; anything else takes its last part
                // as the RID without further checks.
                if (SidArray.Length < 2)
                {
                    throw new ApplicationException("Error checking to see if any objects are using this group as their primary group: Group SID was not in expected format");
                }
                //Last element is the RID and this is stored as the primary group ID on accounts

                String Rid = SidArray[SidArray.Length - 1];

                using (DirectorySearcher DomainSearcher = new DirectorySearcher(DomainToSearch))
                {
                    DomainSearcher.Filter = "primaryGroupID=" + Rid;
                    DomainSearcher.PageSize = 1000;
                    // Only the count of results is used, so a single small attribute is loaded.
                    DomainSearcher.PropertiesToLoad.Add("distinguishedName");

                    using (SearchResultCollection DomainResults = DomainSearcher.FindAll())
                    {
                        return DomainResults.Count > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error locating accounts that use this group as their primary group: " + ex.Message);
            }
        }

        /// <summary>
        /// Same RID derivation as IsGroupUsedAsPrimaryGroup, but collects each matching object as a
        /// SID string when ReturnAsSids is set, or else as a distinguished name. An object lacking
        /// the attribute being read makes the [0] index throw, and that surfaces as the wrapped
        /// ApplicationException.
        /// </summary>
        public static List<String> GetGroupPrimaryMembers(DirectoryEntry DomainToSearch, String GroupSid, Boolean ReturnAsSids)
        {
            try
            {
                String[] SidArray = GroupSid.Split('-');
                if (SidArray.Length < 2)
                {
                    throw new ApplicationException("Error checking to see if any objects are using this group as their primary group: Group SID was not in expected format");
                }
                //Last element is the RID and this is stored as the primary group ID on accounts

                String Rid = SidArray[SidArray.Length - 1];
                List<String> Results = new List<string>();

                using (DirectorySearcher DomainSearcher = new DirectorySearcher(DomainToSearch))
                {
                    DomainSearcher.Filter = "primaryGroupID=" + Rid;
                    DomainSearcher.PageSize = 1000;
                    // Both attributes are loaded so either output form can be built from the same
                    // query.
                    DomainSearcher.PropertiesToLoad.AddRange( new string[] {"distinguishedName", "objectSid"} );

                    using (SearchResultCollection DomainResults = DomainSearcher.FindAll())
                    {
                        foreach (System.DirectoryServices.SearchResult R in DomainResults)
                        {
                            if (ReturnAsSids)
                            {
                                Results.Add(new SecurityIdentifier((byte[])R.Properties["objectSid"][0], 0).Value);
                            }
                            else
                            {
                                Results.Add(Convert.ToString(R.Properties["distinguishedName"][0]));
                            }
                        }
                    }
                }

                return Results;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error locating accounts that use this group as their primary group: " + ex.Message);
            }
        }

        /// <summary>
        /// Variant that starts from a group search result, reading the RID from the group's binary
        /// objectSid. It always returns distinguished names.
        /// </summary>
        public static List<String> GetGroupPrimaryMembers(DirectoryEntry DomainToSearch, System.DirectoryServices.SearchResult Group)
        {
            try
            {
                if (!Group.Properties.Contains("objectSid"))
                {
                    throw new ApplicationException("The group's SID could not be found so it is not possible to determine who is using this group as a primary group");
                }

                // The binary SID is converted to its "S-1-..." text first so the RID can be split
                // off as the last dash-separated part.
                String[] SidArray = new SecurityIdentifier((byte[])Group.Properties["objectSid"][0], 0).ToString().Split('-');
                if (SidArray.Length < 2)
                {
                    throw new ApplicationException("Error checking to see if any objects are using this group as their primary group: Group SID was not in expected format");
                }
                //Last element is the RID and this is stored as the primary group ID on accounts

                String Rid = SidArray[SidArray.Length - 1];
                List<String> Results = new List<string>();

                using (DirectorySearcher DomainSearcher = new DirectorySearcher(DomainToSearch))
                {
                    DomainSearcher.Filter = "primaryGroupID=" + Rid;
                    DomainSearcher.PageSize = 1000;
                    DomainSearcher.PropertiesToLoad.Add("distinguishedName");

                    using (SearchResultCollection DomainResults = DomainSearcher.FindAll())
                    {
                        foreach (System.DirectoryServices.SearchResult R in DomainResults)
                        {
                            Results.Add(Convert.ToString(R.Properties["distinguishedName"][0]));
                        }
                    }
                }

                return Results;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error locating accounts that use this group as their primary group: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the raw memberOf values, which hold only the direct groups that the queried
        /// server stores for the account. Primary-group membership does not appear here.
        /// </summary>
        public static List<String> GetLocalDomainDirectGroupMembership(System.DirectoryServices.SearchResult Account)
        {
            try
            {
                List<String> Groups = new List<String>();

                foreach (Object Group in Account.Properties["memberOf"])
                {
                    Groups.Add(Convert.ToString(Group));
                }

                return Groups;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error getting direct group membership: " + ex.Message);
            }
        }

        /// <summary>
        /// DirectoryEntry counterpart of the method above, reading memberOf from the entry's
        /// property cache.
        /// </summary>
        public static List<String> GetLocalDomainDirectGroupMembership(DirectoryEntry Account)
        {
            try
            {
                List<String> Groups = new List<String>();

                foreach (Object Group in Account.Properties["memberOf"])
                {
                    Groups.Add(Convert.ToString(Group));
                }

                return Groups;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error getting direct group membership: " + ex.Message);
            }
        }

        /// <summary>
        /// Merges local memberOf with the memberOf seen through the global catalog server.
        /// Duplicate DNs are skipped with a linear List.Contains check. Any failure in the global
        /// catalog part is swallowed, and only the local list comes back.
        /// </summary>
        public static List<String> GetLocalDomainAndForestGroupMembership(DirectoryEntry AdObject, String GlobalCatalogServerWithPort, String Username, String Password)
        {
            //This function pulls back the group membership for an account from its own domain and from the global catalog
            List<String> Groups = new List<String>();

            //First of all get the group membership from the account's memberOf property
            Groups.AddRange(GetLocalDomainDirectGroupMembership(AdObject));

            //Now if there is a global catalog server add the group memberships it holds
            try
            {
                // Throws into the catch below, so a missing DN silently leaves only the local
                // groups.
                if (!AdObject.Properties.Contains("distinguishedName"))
                {
                    throw new ApplicationException("No distinguished name could be found on object " + AdObject.Path);
                }

                // A '/' inside the DN is escaped as '\/' because in an ADsPath the first '/'
                // separates the server from the object's DN.
                using (DirectoryEntry EntityToSearch = new DirectoryEntry("LDAP://" + GlobalCatalogServerWithPort + "/" + Convert.ToString(AdObject.Properties["distinguishedName"].Value).Replace("/", @"\/")))
                {
                    // Explicit credentials are set only when a username is given; otherwise the
                    // bind uses the process identity.
                    if( !String.IsNullOrEmpty(Username) )
                    {
                        EntityToSearch.Username = Username;
                        EntityToSearch.Password = Password;
                    }

                    // Secure requests an authenticated bind for both the explicit and the default
                    // credentials.
                    EntityToSearch.AuthenticationType = System.DirectoryServices.AuthenticationTypes.Secure;

                    // Reading Properties triggers the actual bind and fetch, so connection errors
                    // surface here and land in the catch.
                    foreach (Object Group in EntityToSearch.Properties["memberOf"])
                    {
                        String GroupDN = Convert.ToString(Group);
                        if (!Groups.Contains(GroupDN))
                        {
                            Groups.Add(GroupDN);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Ignore any errors here as we could be arriving at this point if we're in forest mode and there isn't a global catalog assigned to us
            } 

            return Groups;
        }

        /// <summary>
        /// SearchResult counterpart of the method above. The DN is read as the first value of the
        /// result property rather than through Value.
        /// </summary>
        public static List<String> GetLocalDomainAndForestGroupMembership(System.DirectoryServices.SearchResult AdObject, String GlobalCatalogServerWithPort, String Username, String Password)
        {
            //This function pulls back the group membership for an account from its own domain and from the global catalog
            List<String> Groups = new List<String>();

            //First of all get the group membership from the account's memberOf property
            Groups.AddRange(GetLocalDomainDirectGroupMembership(AdObject));

            //Now if there is a global catalog server add the group memberships it holds
            try
            {
                if (!AdObject.Properties.Contains("distinguishedName"))
                {
                    throw new ApplicationException("No distinguished name could be found on object " + AdObject.Path);
                }

                // Same path construction as the DirectoryEntry overload, including the '\/'
                // escaping.
                using (DirectoryEntry EntityToSearch = new DirectoryEntry("LDAP://" + GlobalCatalogServerWithPort + "/" + Convert.ToString(AdObject.Properties["distinguishedName"][0]).Replace("/", @"\/")))
                {
                    if( !String.IsNullOrEmpty(Username) )
                    {
                        EntityToSearch.Username = Username;
                        EntityToSearch.Password = Password;
                    }

                    EntityToSearch.AuthenticationType = System.DirectoryServices.AuthenticationTypes.Secure;

                    foreach (Object Group in EntityToSearch.Properties["memberOf"])
                    {
                        String GroupDN = Convert.ToString(Group);
                        if (!Groups.Contains(GroupDN))
                        {
                            Groups.Add(GroupDN);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Ignore any errors here as we could be arriving at this point if we're in forest mode and there isn't a global catalog assigned to us
            } 

            return Groups;
        }

        /// <summary>
        /// Prefers manager and falls back to managedBy. It returns null, not an empty string, when
        /// neither attribute is present.
        /// </summary>
        public static String GetManagerDistinguishedName(System.DirectoryServices.SearchResult AdSearchResult)
        {
            if (AdSearchResult.Properties.Contains("manager"))
            {
                return Convert.ToString(AdSearchResult.Properties["manager"][0]);
            }
            else if (AdSearchResult.Properties.Contains("managedBy"))
            {
                return Convert.ToString(AdSearchResult.Properties["managedBy"][0]);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds every object whose manager or managedBy equals the given DN. Results without a
        /// distinguishedName are skipped, and errors are rethrown with the DN in the message.
        /// </summary>
        public static List<String> GetManagedObjects( String DistinguishedName, DirectoryEntry DomainToSearch )
        {
            List<String> ManagedObjects = new List<String>();

            try
            {
                using (DirectorySearcher Searcher = new DirectorySearcher(DomainToSearch))
                {
                    Searcher.PageSize = 1000;
                    Searcher.PropertiesToLoad.Add("distinguishedName");
                    // The escaped DN is reused in both halves of the OR filter.
                    String EscapedDN = Paths.ReplaceLdapFilterValueSpecialChars(DistinguishedName);
                    Searcher.Filter = "(|(manager=" + EscapedDN + ")(managedBy=" + EscapedDN + "))";

                    using (SearchResultCollection Results = Searcher.FindAll())
                    {
                        foreach (System.DirectoryServices.SearchResult R in Results)
                        {
                            if( R.Properties.Contains( "distinguishedName" ) )
                            {
                                ManagedObjects.Add(Convert.ToString(R.Properties["distinguishedName"][0]));
                            }
                        }
                    }
                }

                return ManagedObjects;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error searching domain for objects managed by " + DistinguishedName + " : " + ex.Message);
            }
        }

        /// <summary>
        /// True only when the DACL holds Deny rules for S-1-1-0 that cover both Delete and
        /// DeleteTree. The two rights may come from the same rule or from two separate rules, and
        /// either one alone gives false.
        /// </summary>
        public static Boolean IsProtectedFromDeletion(System.DirectoryServices.SearchResult AdObject)
        {
            using (DirectoryEntry Entry = AdObject.GetDirectoryEntry())
            {
                Boolean AnonymousDenyDelete = false;
                Boolean AnonymousDenyDeleteTree = false;

                //Get the DACL on the directory entry
                System.Security.AccessControl.AuthorizationRuleCollection Rules = Entry.ObjectSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));

                //Examine the access control entries in the DACL
                foreach (System.DirectoryServices.ActiveDirectoryAccessRule Rule in Rules)
                {
                    //Look for anonymous: Deny access to something
                    if (Rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny && String.Compare(Rule.IdentityReference.Value, "S-1-1-0", false) == 0)
                    {
                        //Check for the explicit deny access on DELETE for the account
                        if ((Rule.ActiveDirectoryRights & System.DirectoryServices.ActiveDirectoryRights.Delete) > 0)
                        {
                            AnonymousDenyDelete = true;
                        }

                        //Check for anonymous deny access on delete tree
                        if ((Rule.ActiveDirectoryRights & System.DirectoryServices.ActiveDirectoryRights.DeleteTree) > 0)
                        {
                            AnonymousDenyDeleteTree = true;
                        }
                    }
                }

                // Both flags are required, so a Deny on Delete alone is not treated as protection.
                return AnonymousDenyDeleteTree && AnonymousDenyDelete;
            }
        }

        /// <summary>
        /// Returns member distinguished names through the ADSI Members call.
        /// </summary>
        public static List<String> GetGroupMembers(DirectoryEntry Group)
        {
            return GetGroupMembers(Group, false);
        }

        /// <summary>
        /// Returns member SID strings through the ADSI Members call.
        /// </summary>
        public static List<String> GetGroupMembersSids(DirectoryEntry Group)
        {
            return GetGroupMembers(Group, true);
        }

        /// <summary>
        /// Each native ADSI member object is wrapped in a DirectoryEntry to read its properties. In
        /// SID mode, members without objectSid are dropped. In DN mode, a missing distinguishedName
        /// becomes an empty string through Convert.ToString.
        /// </summary>
        private static List<String> GetGroupMembers(DirectoryEntry Group, Boolean ReturnAsSids)
        {
            Object Members = Group.Invoke("Members", null);
            List<String> Names = new List<String>();

            foreach (Object Member in (IEnumerable)Members)
            {
                using (DirectoryEntry MemberEntry = new DirectoryEntry(Member))
                {
                    if (ReturnAsSids)
                    {
                        if (MemberEntry.Properties.Contains("objectSid") && MemberEntry.Properties["objectSid"].Value != null)
                        {
                            Names.Add(new SecurityIdentifier((byte[])MemberEntry.Properties["objectSid"].Value, 0).Value);
                        }
                    }
                    else
                    {
                        Names.Add(Convert.ToString(MemberEntry.Properties["distinguishedName"].Value));
                    }
                }
            }

            return Names;
        }

        /// <summary>
        /// Pages through the group's member attribute with LDAP range syntax and binds each member
        /// DN to return its SID or distinguished name. DomainOrDC, when given, is put in front of
        /// every member path, and the credentials are applied to each member bind.
        /// </summary>
        public static List<String> GetGroupMembersRanged(DirectoryEntry GroupDE, String DomainOrDC, Boolean ReturnAsSids, String Username, String Password)
        {
            List<String> Members = new List<String>();

            //The point of this function is to get around the LDAP query size limit when retrieving the member attribute
            //Because this function queries the group range by range it is much heavier in terms of time taken and data pulled back but allows us to get around the limit
            using (DirectorySearcher MemberSearcher = new DirectorySearcher(GroupDE, "objectClass=*"))
            {
                MemberSearcher.PageSize = 1000;
                // With caching off and the property list reset every pass, each FindOne asks the
                // server only for the current range.
                MemberSearcher.CacheResults = false;
                MemberSearcher.SearchScope = System.DirectoryServices.SearchScope.Base; //We're doing a scope base search on the group object

                Boolean Finished = false;
                Int32 RangeStart = 0;
                // Windows are advanced by 999 each time: 0-999, then 1000-1998, then 1999-2997,
                // and so on.
                Int32 RangeEnd = 999; //AD will only return up to maximum group size specified in the LDAP policy
                Boolean RangeToInfinity = false;

                while (!Finished)
                {
                    // Builds the finite range name, or "member;Range=N-*" once the finite request
                    // has come back without that exact property name.
                    String AttributeRange = !RangeToInfinity ? "member;Range=" + Convert.ToString(RangeStart) + "-" + Convert.ToString(RangeEnd) : "member;Range=" + Convert.ToString(RangeStart) + "-*";
                    MemberSearcher.PropertiesToLoad.Clear();
                    MemberSearcher.PropertiesToLoad.Add(AttributeRange);

                    // The base-scope search returns only the group object itself, carrying just
                    // the requested range of member values.
                    var Result = MemberSearcher.FindOne();

                    // Control flow works like this. If the exact requested name is present, its
                    // values are processed and the window moves on. If it is absent on a finite
                    // request, the next pass asks from RangeStart to '*'. If it is absent on the
                    // open-ended request, the loop ends.
                    if (Result.Properties.Contains(AttributeRange))
                    {
                        foreach (Object Member in Result.Properties[AttributeRange])
                        {
                            //Get member details by constructing new directory entries for each one
                            String MemberDN = Convert.ToString(Member);

                            String DomainPrefix = string.Empty;
                            if (!String.IsNullOrEmpty(DomainOrDC))
                            {
                                DomainPrefix = DomainOrDC + "/";
                            }

                            // Each member DN is bound on its own, with '/' escaped as in the other
                            // path builders. This per-member bind is what makes this variant
                            // heavier than GetGroupMembersRangedBasic.
                            using (DirectoryEntry MemberDE = new DirectoryEntry("LDAP://" + DomainPrefix + MemberDN.Replace("/", @"\/")))
                            {
                                if( !String.IsNullOrEmpty(Username) )
                                {
                                    MemberDE.Username = Username;
                                    MemberDE.Password = Password;
                                }

                                //Check this is a trusted connection
                                MemberDE.AuthenticationType = AuthenticationTypes.Secure;

                                if (ReturnAsSids)
                                {
                                    if (MemberDE.Properties.Contains("objectSid") && MemberDE.Properties["objectSid"].Value != null)
                                    {
                                        Members.Add(new SecurityIdentifier((byte[])MemberDE.Properties["objectSid"].Value, 0).Value);
                                    }
                                }
                                else
                                {
                                    Members.Add(Convert.ToString(MemberDE.Properties["distinguishedName"].Value));
                                }
                            }
                        }

                        //Keep record of the range
                        RangeStart = RangeEnd + 1;
                        RangeEnd = RangeEnd + 999;

                        // The open-ended request returns all remaining values at once, so after
                        // processing it there is nothing left to fetch.
                        if (RangeToInfinity)
                        {
                            Finished = true;
                        }
                    }
                    else if (RangeToInfinity)
                    {
                        Finished = true;
                    }
                    else
                    {
                        RangeToInfinity = true;
                    }
                }
            }

            return Members;
        }

        /// <summary>
        /// Same range loop as GetGroupMembersRanged, but it returns the member DN strings as the
        /// server sends them, without binding each member.
        /// </summary>
        public static List<String> GetGroupMembersRangedBasic(DirectoryEntry GroupDE)
        {
            List<String> Members = new List<String>();

            //The point of this function is to get around the LDAP query size limit when retrieving the member attribute
            //Because this function queries the group range by range it is heavier in terms of time taken but allows us to get around the limit
            using (DirectorySearcher MemberSearcher = new DirectorySearcher(GroupDE, "objectClass=*"))
            {
                MemberSearcher.PageSize = 1000;
                MemberSearcher.CacheResults = false;
                MemberSearcher.SearchScope = System.DirectoryServices.SearchScope.Base; //We're doing a scope base search on the group object

                Boolean Finished = false;
                Int32 RangeStart = 0;
                Int32 RangeEnd = 999; //AD will only return up to maximum group size specified in the LDAP policy
                Boolean RangeToInfinity = false;

                while (!Finished)
                {
                    String AttributeRange = !RangeToInfinity ? "member;Range=" + Convert.ToString(RangeStart) + "-" + Convert.ToString(RangeEnd) : "member;Range=" + Convert.ToString(RangeStart) + "-*";
                    MemberSearcher.PropertiesToLoad.Clear();
                    MemberSearcher.PropertiesToLoad.Add(AttributeRange);

                    var Result = MemberSearcher.FindOne();

                    if (Result.Properties.Contains(AttributeRange))
                    {
                        foreach (Object Member in Result.Properties[AttributeRange])
                        {
                            Members.Add(Convert.ToString(Member));
                        }

                        //Keep record of the range
                        RangeStart = RangeEnd + 1;
                        RangeEnd = RangeEnd + 999;

                        if (RangeToInfinity)
                        {
                            Finished = true;
                        }
                    }
                    else if (RangeToInfinity)
                    {
                        Finished = true;
                    }
                    else
                    {
                        RangeToInfinity = true;
                    }
                }
            }

            return Members;
        }

        /// <summary>
        /// Converts a FILETIME-style Int64 attribute from a search result to a local DateTime. A
        /// missing attribute or a value of 0 gives DateTime.MinValue.
        /// </summary>
        public static DateTime GetDateFromADInterval(System.DirectoryServices.SearchResult Account, String AttributeName)
        {
            if (!Account.Properties.Contains(AttributeName))
            {
                return DateTime.MinValue;
            }
            else
            {
                Int64 RawValue = Convert.ToInt64(Account.Properties[AttributeName][0]);
                // Values beyond DateTime's range, such as Int64.MaxValue for "never expires", give
                // DateTime.MaxValue.
                return (RawValue == 0) ? DateTime.MinValue : (RawValue > DateTime.MaxValue.ToFileTimeUtc()) ? DateTime.MaxValue : TimeZone.CurrentTimeZone.ToLocalTime(DateTime.FromFileTime(RawValue));
            }
        }

        /// <summary>
        /// The low part is cast to UInt32 so it cannot sign-extend. For example, HighPart 1 and
        /// LowPart -1 give 0x1FFFFFFFF, which is 8589934591; without the cast the OR would give -1.
        /// </summary>
        public static Int64 GetInt64FromIADSLargeInteger(Native.IADsLargeInteger RawValue)
        {
            return ((Int64)RawValue.HighPart << 32) | (UInt32)RawValue.LowPart;
        }

        /// <summary>
        /// Rebuilds the 64-bit value from the two parts' bytes, low part first. Because
        /// BitConverter uses the machine's byte order for both GetBytes and ToInt64, this equals
        /// GetInt64FromIADSLargeInteger on little-endian hardware.
        /// </summary>
        public static Int64 GetTicksFromIADSLargeInteger(Native.IADsLargeInteger RawValue)
        {
            Byte[] LowerBytes = System.BitConverter.GetBytes(RawValue.LowPart);
            Byte[] UpperBytes = System.BitConverter.GetBytes(RawValue.HighPart);
            Byte[] AllBytes = new Byte[8];
            Array.Copy(LowerBytes, 0, AllBytes, 0, 4);
            Array.Copy(UpperBytes, 0, AllBytes, 4, 4);
            return BitConverter.ToInt64(AllBytes, 0);
        }

        /// <summary>
        /// DirectoryEntry counterpart of the SearchResult overload, applying the same 0 and maximum
        /// limits. It also treats a present but null value as missing.
        /// </summary>
        public static DateTime GetDateFromADInterval(DirectoryEntry Account, String AttributeName)
        {
            if (!Account.Properties.Contains(AttributeName) || Account.Properties[AttributeName].Value == null)
            {
                return DateTime.MinValue;
            }
            else
            {
                //This attribute is not straightforward to convert to int64, it must be cast to IADsLargeInteger first
                Int64 RawValue = GetTicksFromIADSLargeInteger((Native.IADsLargeInteger)Account.Properties[AttributeName].Value);
                return (RawValue == 0) ? DateTime.MinValue : (RawValue > DateTime.MaxValue.ToFileTimeUtc()) ? DateTime.MaxValue : TimeZone.CurrentTimeZone.ToLocalTime(DateTime.FromFileTime(RawValue));
            }
        }

        /// <summary>
        /// Lookup without a cache, so every call queries the directory.
        /// </summary>
        public static String GetPrimaryGroup(DirectoryEntry DomainToSearch, System.DirectoryServices.SearchResult Account)
        {
            return GetPrimaryGroup(DomainToSearch, Account, null);
        }

        /// <summary>
        /// Resolves primaryGroupID to the group's DN by building the full group SID from the
        /// domain's SID plus the RID. It returns String.Empty when the account has no
        /// primaryGroupID or the group has no distinguishedName, and throws when no object matches.
        /// </summary>
        public static String GetPrimaryGroup(DirectoryEntry domain, System.DirectoryServices.SearchResult account, Dictionary<Int32, String> cache)
        {
            //Gets the primary group for an account and returns it as a distinguished name
            try
            {
                if (!account.Properties.Contains("primaryGroupID"))
                {
                    return string.Empty;
                }

                Int32 PrimaryGroupID = Convert.ToInt32(account.Properties["primaryGroupID"][0]); //The rid is dependant on the domain of the account

                //Check the cache to see if this result exists
                if (cache != null && cache.ContainsKey(PrimaryGroupID))
                {
                    // The cache is keyed by RID alone, so one dictionary should only be shared
                    // across lookups against the same domain.
                    return cache[PrimaryGroupID];
                }

                using (DirectorySearcher Searcher = new DirectorySearcher(domain))
                {
                    Searcher.PageSize = 1000;
                    Searcher.Filter = "(objectSid=" + GetSidString(domain, PrimaryGroupID) + ")";
                    Searcher.PropertiesToLoad.Add("distinguishedName");

                    // A null FindOne result is turned into an exception that the catch below wraps
                    // again.
                    System.DirectoryServices.SearchResult Result = Searcher.FindOne() ?? throw new ApplicationException("Failed to locate primary group - no results for query " + Searcher.Filter);
                    if (!Result.Properties.Contains("distinguishedName"))
                    {
                        return string.Empty;
                    }

                    var primaryGroup = Convert.ToString(Result.Properties["distinguishedName"][0]);

                    //Add the result to the cache if it not already there
                    if (cache != null && !cache.ContainsKey(PrimaryGroupID))
                    {
                        // Only successful DN lookups are cached; the empty-string outcomes are
                        // not.
                        cache.Add(PrimaryGroupID, primaryGroup);
                    }

                    return primaryGroup;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error getting primary group: " + ex.Message.Trim());
            }
        }

        /// <summary>
        /// Appends the RID to the domain SID, for example "S-1-5-21-1-2-3" with 513 becomes
        /// "S-1-5-21-1-2-3-513". It then writes the binary form as "\XX" pairs, so an LDAP filter
        /// can match objectSid byte for byte.
        /// </summary>
        private static string GetSidString(DirectoryEntry domain, int groupId)
        {
            //construct the target group's sid string for the current domain
            var domainSid = new SecurityIdentifier((byte[])domain.Properties["objectSid"].Value, 0);
            var targetGroupSid = new SecurityIdentifier($"{domainSid}-{groupId}");
            var values = new byte[targetGroupSid.BinaryLength];
            targetGroupSid.GetBinaryForm(values, 0);
            var sb = new StringBuilder();
            foreach (var b in values)
            {
                sb.Append($"\\{b:X2}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the RID of the group with this DN, for use in a primaryGroupID filter.
        /// </summary>
        public static String GetPrimaryGroupRid(String GroupDN, DirectoryEntry DomainToSearch)
        {
            //Get the rid of the group matching the provided dn
            using (DirectorySearcher Searcher = new DirectorySearcher(DomainToSearch))
            {
                // The DN is escaped for the filter, and objectClass=group keeps non-group objects
                // with the same DN out of the result.
                Searcher.Filter = "(&(objectClass=group)(distinguishedName=" + Paths.ReplaceLdapFilterValueSpecialChars(GroupDN) + "))";
                Searcher.PropertiesToLoad.Add("objectSid");

                using (SearchResultCollection Results = Searcher.FindAll())
                {
                    // Both a null collection and an empty one are treated as "not found".
                    if (Results == null || Results.Count == 0)
                    {
                        throw new ApplicationException("The primary group specified could not be found in the domain");
                    }
                    else if (Results.Count > 1)
                    {
                        throw new ApplicationException("More than one group with the specified distinguished name was found whilst attempting to build the primary group LDAP filter");
                    }

                    if (!Results[0].Properties.Contains("objectSid"))
                    {
                        throw new ApplicationException("No SID could be found on the group specified for the primary group filter");
                    }

                    // As elsewhere, the RID is the last dash-separated part of the SID string,
                    // such as "513" from "S-1-5-21-1-2-3-513".
                    String[] SidParts = new SecurityIdentifier((byte[])Results[0].Properties["objectSid"][0], 0).Value.Split('-');
                    return SidParts[SidParts.Length - 1];
                }
            }
        }

        /// <summary>
        /// Converts a SID string to "\XX" escaped bytes of its binary form for use as an objectSid
        /// filter value. An invalid SID string throws from the SecurityIdentifier constructor.
        /// </summary>
        public static String GetSidLdapQuery(String sid)
        {
            SecurityIdentifier objSid = new SecurityIdentifier(sid);
            var binarySid = new byte[objSid.BinaryLength];
            objSid.GetBinaryForm(binarySid, 0);
            StringBuilder SidQuery = new StringBuilder();
            foreach (Byte SidByte in binarySid)
            {
                SidQuery.Append("\\" + SidByte.ToString("X2"));
            }

            return SidQuery.ToString();
        }

        /// <summary>
        /// Escapes the GUID's bytes in Guid.ToByteArray order, where the first three fields are
        /// little-endian, not in the order of the GUID's text form.
        /// </summary>
        public static String GetGuidLdapQuery(String guid)
        {
            Guid GuidObject = new Guid(guid);
            Byte[] GuidBytes = GuidObject.ToByteArray();
            StringBuilder GuidQuery = new StringBuilder();
            foreach (Byte GuidByte in GuidBytes)
            {
                GuidQuery.Append("\\" + GuidByte.ToString("X2"));
            }

            return GuidQuery.ToString();
        }
    }
}
