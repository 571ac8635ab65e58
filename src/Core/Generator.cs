/*
 * Builds an in-memory tree of Active Directory objects and their permissions for a report.
 * Initialize must run first: it stores the profile, progress sink and cancellation token, finds a
 * domain controller and the naming contexts, and passes them to the SecurityProcessingService. In
 * mock mode it stops once the report has been passed on. GenerateReportAsync then binds to the
 * start object, the schema and the Extended-Rights container, and walks the directory depth first.
 * For each object the security service fills in the ACL, owner and group-member rows, and the
 * object is linked under its parent. The finished tree is then replaced by the results of the
 * profile's custom LDAP filter, or pruned to the target object type.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using Microsoft.Extensions.Logging;
using static ADPermissionsReporter.Models.GroupMember;

namespace ADPermissionsReporter.Core
{
    /// <summary>
    /// Holds per-run state set by Initialize, so one instance serves one report run at a time; a
    /// second Initialize call overwrites the profile, progress sink and token of the first.
    /// </summary>
    public class Generator
    {
        /// <summary>
        /// Receives a debug line for every object inspected and an error entry for each failure
        /// caught.
        /// </summary>
        private readonly ILogger<Generator> _log;
        /// <summary>
        /// Does the ACL, owner and group-member work for each object; Initialize fills in its
        /// report, domain controller and search base before any traversal.
        /// </summary>
        private readonly SecurityProcessingService _securityService;

        /// <summary>
        /// Assigned only in Initialize, so OnProgressChanged can be used only after Initialize has
        /// run.
        /// </summary>
        private IProgress<ProgressChangedArgs> _progress;
        private Profile _profile;
        private CancellationToken _cancellation;

        private string dcName = string.Empty;
        private string domainDN = string.Empty;
        /// <summary>
        /// Directory entry of the domain itself, read once in Initialize to get domainDN.
        /// </summary>
        private DirectoryEntry domainDE;
        /// <summary>
        /// Both naming contexts come from rootDSE; GenerateReportAsync binds the schema root and
        /// the Extended-Rights container under the configuration context from them.
        /// </summary>
        private string configurationNamingContext = string.Empty;
        private string schemaNamingContext = string.Empty;
        private string domainName = string.Empty;
        private string _ldapBaseForSidSearch;
        /// <summary>
        /// Checked together with UseMock, so either one turns on the mock path in Initialize and
        /// GenerateReportAsync.
        /// </summary>
        private bool _useMockData;

        // Maps LDAP schema class names to the ADObjectType enum used by the report models.
        private readonly Dictionary<string, ADObjectType> _objectClassTypeMap =
            new Dictionary<string, ADObjectType>(StringComparer.OrdinalIgnoreCase)
            {
                { "computer",                   ADObjectType.Computer },
                { "contact",                    ADObjectType.Contact },
                { "container",                  ADObjectType.Container },
                { "domainDns",                  ADObjectType.Domain },
                { "group",                      ADObjectType.Group },
                { "msDS-GroupManagedServiceAccount", ADObjectType.GroupManagedServiceAccount },
                { "groupPolicyContainer",       ADObjectType.GroupPolicyObject },
                { "msDS-ManagedServiceAccount", ADObjectType.ManagedServiceAccount },
                { "organizationalUnit",         ADObjectType.OrgUnit },
                { "user",                       ADObjectType.User },
                { "builtinDomain",              ADObjectType.Container },
                { "foreignSecurityPrincipal",   ADObjectType.SecurityPrincipal },
                { "infrastructureUpdate",       ADObjectType.Infrastructure },
                { "trustedDomain",              ADObjectType.Trust },
                { "site",                       ADObjectType.Site },
                { "subnet",                     ADObjectType.Subnet },
                { "server",                     ADObjectType.Computer },
                { "person",                     ADObjectType.User },
                { "printQueue",                 ADObjectType.Printer },
                { "applicationSettings",        ADObjectType.Application },
                { "applicationVersion",         ADObjectType.Application },
                { "certificationAuthority",     ADObjectType.CertificateAuthority },
                { "dfsConfiguration",           ADObjectType.DfsConfiguration },
                { "rpcContainer",               ADObjectType.RPCContainer },
                { "domainPolicy",               ADObjectType.Policy },
                { "rIDManager",                 ADObjectType.RID },
                { "dnsZone",                    ADObjectType.DNSZone },
                { "dnsNode",                    ADObjectType.DNSNode }
            };

        /// <summary>
        /// Returns the domain DN read in Initialize; it stays an empty string until a non-mock
        /// Initialize has run.
        /// </summary>
        public string DomainDistinguishedName
        {
            get { return domainDN; }
        }

        /// <summary>
        /// Keeps the logger and security service only; no directory work happens until Initialize
        /// is called.
        /// </summary>
        public Generator(ILogger<Generator> log, SecurityProcessingService securityService)
        {
            _log = log;
            _securityService = securityService;
        }

        /// <summary>
        /// True once the token passed to Initialize has been cancelled; the traversal checks it
        /// between steps, so a cancel stops work at the next check rather than at once.
        /// </summary>
        private bool CancelReport
        {
            get
            {
                if (_cancellation.IsCancellationRequested == true)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// When true, Initialize skips all directory access and GenerateReportAsync returns
        /// generated data after a simulated delay.
        /// </summary>
        public bool UseMock { get; set; }

        protected void OnProgressChanged(ProgressChangedArgs e)
        {
            _progress.Report(e);
        }

        /// <summary>
        /// Must be called before GenerateReportAsync, which needs dcName and the naming contexts
        /// set here for its LDAP paths.
        /// </summary>
        public void Initialize(Report SelectedReport, IProgress<ProgressChangedArgs> progress,
            CancellationToken cancellation)
        {
            _profile = SelectedReport.Profile;
            _progress = progress;
            _cancellation = cancellation;

            // The progress sink is stored just above, so this first report can go out.
            OnProgressChanged(new ProgressChangedArgs("Preparing", ProgressChangedArgs.TYPE_INFO));

            // If mock data is requested, skip initialization of AD and use local calculation
            if (_useMockData || UseMock)
            {
                // Only the report is passed on in mock mode; the domain controller, search base,
                // domain name and profile are not set on the service.
                _securityService.SelectedReport = SelectedReport;
                // we don't need dcName or ldap paths for mock
                _log.LogInformation("Using mock data");
                return;
            }

            // The domain is found from the context the profile supplies; the domain controller
            // found here is then used for rootDSE and every later bind.
            Domain d = Domain.GetDomain(_profile.GetContext());
            domainName = d.Name;
            dcName = d.FindDomainController().Name;
            domainDE = d.GetDirectoryEntry();
            domainDN = domainDE.Properties["distinguishedName"].Value.ToString();

            // Runs after dcName is set, because the rootDSE path is built from it.
            GetInfoFromRootDSE();

            _ldapBaseForSidSearch = "LDAP://" + dcName + "/" + domainDN;
            _log.LogInformation("Initialization done, dcName: " + dcName + "; domainDN: " + domainDN + "; configurationNamingContext: " + configurationNamingContext + "; schemaNamingContext: " + schemaNamingContext);

            _securityService.SelectedReport = SelectedReport;
            _securityService.DcName = dcName;
            _securityService.LdapBaseForSidSearch = _ldapBaseForSidSearch;
            _securityService.DomainName = domainName;
            _securityService.Profile = _profile;
            // Caching is turned on only in the directory path, not in mock mode.
            _securityService.CachePrincipalDetails = true;
        }

        /// <summary>
        /// Reads the configuration and schema naming contexts from the chosen controller's rootDSE;
        /// an attribute that is missing leaves its field unchanged.
        /// </summary>
        private void GetInfoFromRootDSE()
        {
            using (DirectoryEntry RootDSE = new DirectoryEntry("LDAP://" + dcName + "/rootDSE"))
            {
                // Explicit credentials are applied only when the profile asks for them and
                // GetCredentials returns a value; otherwise the bind uses the current process
                // identity.
                if (_profile.UseCredentials == true)
                {
                    var Credentials = _profile.GetCredentials();
                    if (Credentials != null)
                    {
                        RootDSE.Username = Credentials.UserName;
                        RootDSE.Password = Credentials.Password;
                    }
                }
                RootDSE.AuthenticationType = AuthenticationTypes.Secure;

                if (RootDSE.Properties.Contains("configurationNamingContext") == true)
                {
                    configurationNamingContext = RootDSE.Properties["configurationNamingContext"].Value.ToString();
                }
                if (RootDSE.Properties.Contains("schemaNamingContext") == true)
                {
                    schemaNamingContext = RootDSE.Properties["schemaNamingContext"].Value.ToString();
                }
            }
        }

        /// <summary>
        /// Decides whether an object matches the scan target. The type-specific targets compare
        /// ObjectType, which comes from the schema class map, so a "builtinDomain" object counts as
        /// a Container. AllObjects, CustomFilter and any other value include everything.
        /// </summary>
        private bool ShouldIncludeObject(ADObject obj, ScanTargetObjects scanTarget)
        {
            switch (scanTarget)
            {
                case ScanTargetObjects.OrganizationalUnits:
                    return obj.ObjectType == ADObjectType.OrgUnit;
                case ScanTargetObjects.Containers:
                    return obj.ObjectType == ADObjectType.Container;
                case ScanTargetObjects.GroupPolicyObjects:
                    return obj.ObjectType == ADObjectType.GroupPolicyObject;
                case ScanTargetObjects.AllObjects:
                    return true;
                case ScanTargetObjects.CustomFilter:
                    // For custom filter, we'll include all objects since the filter has already been applied
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Maps the profile's scan depth to a DirectorySearcher scope, with Subtree for any value
        /// other than Base or OneLevel; only the custom-filter search uses it.
        /// </summary>
        private SearchScope GetSearchScopeFromScanDepth(ScanDepth depth)
        {
            switch (depth)
            {
                case ScanDepth.Base:
                    return SearchScope.Base;
                case ScanDepth.OneLevel:
                    return SearchScope.OneLevel;
                case ScanDepth.Subtree:
                default:
                    return SearchScope.Subtree;
            }
        }

        /// <summary>
        /// The map ignores case, so "Computer" and "computer" both give Computer; any class that is
        /// not in the map becomes Other.
        /// </summary>
        private ADObjectType GetAdObjectTypeFromSchemaClassName(string objectClass)
        {
            return _objectClassTypeMap.TryGetValue(objectClass, out var type) ? type : ADObjectType.Other;
        }

        /// <summary>
        /// Builds the object for currentDE and then its whole subtree. It returns null when the run
        /// is cancelled or the object is skipped, and a skipped object's children are never
        /// visited. The final cancel check means the caller gets null instead of a partial tree.
        /// </summary>
        private ADObject RecursiveGetADObjects(DirectoryEntry currentDE, ADObject parent, DirectoryEntry SchemaRoot, DirectoryEntry ExtRightsRoot)
        {
            if (CancelReport) return null;

            // Children are read only after this call, so each child is linked to an object whose
            // ACL is already filled in.
            var currentObject = ProcessCurrentObject(currentDE, parent, SchemaRoot, ExtRightsRoot);
            if (currentObject == null) return null;

            ProcessChildObjects(currentDE, currentObject, SchemaRoot, ExtRightsRoot);

            if (CancelReport) return null;
            return currentObject;
        }

        /// <summary>
        /// Turns one directory entry into an ADObject, fills in its attributes and permissions, and
        /// links it under parent. It returns null, adding nothing, when the entry has no schema
        /// class, no readable distinguishedName or no readable security, or when the run is
        /// cancelled.
        /// </summary>
        private ADObject ProcessCurrentObject(DirectoryEntry currentDE, ADObject parent, DirectoryEntry SchemaRoot, DirectoryEntry ExtRightsRoot)
        {
            if (CancelReport) return null;

            _log.LogDebug("** Inspecting object: " + currentDE.Path + " **");
            // Sends one progress message per object, keyed by its full LDAP path.
            OnProgressChanged(new ProgressChangedArgs("Data processing for '" + currentDE.Path + "'", ProgressChangedArgs.TYPE_TASK));

            if (currentDE.SchemaClassName == null)
            {
                _log.LogDebug("No schema class name found. Ignoring this object");
                return null;
            }

            // distinguishedName is needed for the report, so an entry where it can't be read is
            // dropped together with its subtree.
            if (!currentDE.Properties.Contains("distinguishedName"))
            {
                _log.LogDebug("Cannot process object as distinguishedName attribute could not be read from it");
                return null;
            }

            var currentObject = new ADObject();
            currentObject.Path = currentDE.Path;
            currentObject.Parent = parent;
            currentObject.DistinguishedName = Convert.ToString(currentDE.Properties["distinguishedName"].Value);
            currentObject.ObjectClass = currentDE.SchemaClassName;
            _log.LogDebug("Object class: " + currentObject.ObjectClass);

            currentObject.ObjectType = GetAdObjectTypeFromSchemaClassName(currentObject.ObjectClass);

            _log.LogDebug("Getting creation date");
            if (currentDE.Properties.Contains("whenCreated"))
            {
                currentObject.CreatedDate = Convert.ToDateTime(currentDE.Properties["whenCreated"].Value);
            }

            _log.LogDebug("Getting modification date");
            if (currentDE.Properties.Contains("whenChanged"))
            {
                currentObject.ModifiedDate = Convert.ToDateTime(currentDE.Properties["whenChanged"].Value);
            }

            _log.LogDebug("Getting ShowInAdvancedViewOnly property");
            if (currentDE.Properties.Contains("showInAdvancedViewOnly"))
            {
                currentObject.ShowInAdvancedViewOnly = Convert.ToBoolean(currentDE.Properties["showInAdvancedViewOnly"].Value);
            }

            _log.LogDebug("Getting object security");
            // A null security descriptor, for example one the bound account cannot read, makes the
            // whole object and its subtree drop out.
            var objSecurity = currentDE.ObjectSecurity;
            if (objSecurity == null)
            {
                _log.LogDebug("Could not get object security so ignoring this object");
                return null;
            }

            _log.LogDebug("Checking to see if inheritance is enabled on this object");
            // A protected DACL blocks inherited entries, so inheritance counts as on only when the
            // rules are not protected.
            currentObject.InheritsPermissions = !objSecurity.AreAccessRulesProtected;

            _log.LogDebug("Checking filter");

            if (CancelReport) return null;

            // GetPermissions fills currentObject.ACL, which the loop below walks; the loop must
            // run after this call.
            _securityService.GetPermissions(currentObject, objSecurity, SchemaRoot, ExtRightsRoot);

            _securityService.PopulateOwner(currentObject, objSecurity);

            foreach (Permission Perm in currentObject.ACL)
            {
                // Only principals that carry a member list are touched; others keep the instance
                // GetPermissions attached.
                if (Perm.Principal.GroupMembers != null)
                {
                    // The trimming below works on what Copy returns, and that result is stored
                    // back on the permission. If Copy gives a separate list, the principal held
                    // elsewhere, such as in the service's principal cache, keeps its full list.
                    Perm.Principal = Perm.Principal.Copy();

                    // With all three membership kinds turned off, the list is emptied outright
                    // instead of being checked entry by entry.
                    if (_profile.GetDirectMembers == false && _profile.GetNestedMembers == false && _profile.GetPrimaryMembers == false)
                    {
                        Perm.Principal.GroupMembers.Clear();
                    }
                    else
                    {
                        // The loop runs backwards, so RemoveAt(j) shifts only entries that have
                        // already been checked.
                        for (int j = Perm.Principal.GroupMembers.Count - 1; j >= 0; j--)
                        {
                            // && binds tighter than ||, so each line pairs one profile flag with
                            // one membership type. For example, with direct members on and nested
                            // and primary members off, only Direct entries survive.
                            if (_profile.GetPrimaryMembers == false && Perm.Principal.GroupMembers[j].MembershipType == GroupMembershipType.Primary ||
                                _profile.GetDirectMembers == false && Perm.Principal.GroupMembers[j].MembershipType == GroupMembershipType.Direct ||
                                _profile.GetNestedMembers == false && Perm.Principal.GroupMembers[j].MembershipType == GroupMembershipType.Nested)
                            {
                                Perm.Principal.GroupMembers.RemoveAt(j);
                            }
                        }
                    }
                }
            }

            // Member rows are built from the trimmed member lists.
            _securityService.PopulateGroupMemberPermissions(currentObject);

            // The root call has no parent; it is returned to GenerateReportAsync instead of being
            // linked.
            if (parent != null)
            {
                parent.AddChildObject(currentObject);
            }

            _log.LogDebug("** Inspecting DONE: " + currentDE.Path + " **");
            return currentObject;
        }

        /// <summary>
        /// Walks the direct children of currentDE, one recursion per child. A cancel leaves the
        /// loop at the next child, and an exception from a child ends the loop and goes up to
        /// GenerateReportAsync.
        /// </summary>
        private void ProcessChildObjects(DirectoryEntry currentDE, ADObject parent, DirectoryEntry SchemaRoot, DirectoryEntry ExtRightsRoot)
        {
            foreach (DirectoryEntry ChildDE in currentDE.Children)
            {
                try
                {
                    if (CancelReport) return;
                    RecursiveGetADObjects(ChildDE, parent, SchemaRoot, ExtRightsRoot);
                }
                finally
                {
                    // Each child entry is disposed even when its recursion throws or the loop
                    // returns on cancellation.
                    ChildDE.Dispose();
                }
            }
        }

        /// <summary>
        /// A second traversal that has its own error handling. When ThrowOnError is false, a
        /// failure in one entry is logged and its siblings still get processed. When IgnoreCurrent
        /// is true, no ADObject is built for CurrentDE, and its children get a null Parent and so
        /// are linked to nothing.
        /// </summary>
        private void RecursiveGetADObjects(DirectoryEntry CurrentDE, int CurrentLevel, bool IgnoreCurrent, ADObject Parent, DirectoryEntry SchemaRoot, DirectoryEntry ExtRightsRoot, bool ThrowOnError)
        {
            ADObject CurrentObject = null;

            try
            {
                if (IgnoreCurrent == false)
                {
                    _log.LogDebug("Inspecting object: " + CurrentDE.Path);

                    if (CurrentDE.SchemaClassName == null)
                    {
                        _log.LogDebug("No schema class name found. Ignoring this object");
                        return;
                    }

                    if (CurrentDE.Properties.Contains("distinguishedName") == false)
                    {
                        _log.LogDebug("Cannot process object as distinguishedName attribute could not be read from it");
                        return;
                    }

                    CurrentObject = new ADObject();
                    CurrentObject.Parent = Parent;
                    CurrentObject.DistinguishedName = Convert.ToString(CurrentDE.Properties["distinguishedName"].Value);
                    CurrentObject.ObjectClass = CurrentDE.SchemaClassName;
                    _log.LogDebug("Object class: " + CurrentObject.ObjectClass);

                    CurrentObject.ObjectType = GetAdObjectTypeFromSchemaClassName(CurrentObject.ObjectClass);

                    _log.LogDebug("Getting creation date");
                    if (CurrentDE.Properties.Contains("whenCreated") == true)
                    {
                        CurrentObject.CreatedDate = Convert.ToDateTime(CurrentDE.Properties["whenCreated"].Value);
                    }

                    _log.LogDebug("Getting modification date");
                    if (CurrentDE.Properties.Contains("whenChanged") == true)
                    {
                        CurrentObject.ModifiedDate = Convert.ToDateTime(CurrentDE.Properties["whenChanged"].Value);
                    }

                    _log.LogDebug("Getting ShowInAdvancedViewOnly property");
                    if (CurrentDE.Properties.Contains("showInAdvancedViewOnly") == true)
                    {
                        CurrentObject.ShowInAdvancedViewOnly = Convert.ToBoolean(CurrentDE.Properties["showInAdvancedViewOnly"].Value);
                    }

                    _log.LogDebug("Getting object security");
                    var objSecurity = CurrentDE.ObjectSecurity;
                    if (objSecurity == null)
                    {
                        _log.LogDebug("Could not get object security so ignoring this object");
                        return;
                    }

                    _log.LogDebug("Checking to see if inheritance is enabled on this object");
                    // As in ProcessCurrentObject, a protected DACL means inheritance is off.
                    CurrentObject.InheritsPermissions = objSecurity.AreAccessRulesProtected == false;

                    _log.LogDebug("Checking filter");

                    _securityService.GetPermissions(CurrentObject, objSecurity, SchemaRoot, ExtRightsRoot);

                    _securityService.PopulateOwner(CurrentObject, objSecurity);

                    // Same membership trimming as in ProcessCurrentObject: each principal is
                    // copied, then entries of kinds the profile turns off are removed, walking the
                    // list backwards.
                    foreach (Permission Perm in CurrentObject.ACL)
                    {
                        if (Perm.Principal.GroupMembers != null)
                        {
                            Perm.Principal = Perm.Principal.Copy();

                            if (_profile.GetDirectMembers == false && _profile.GetNestedMembers == false && _profile.GetPrimaryMembers == false)
                            {
                                Perm.Principal.GroupMembers.Clear();
                            }
                            else
                            {
                                for (int j = Perm.Principal.GroupMembers.Count - 1; j >= 0; j--)
                                {
                                    if (_profile.GetPrimaryMembers == false && Perm.Principal.GroupMembers[j].MembershipType == GroupMembershipType.Primary ||
                                        _profile.GetDirectMembers == false && Perm.Principal.GroupMembers[j].MembershipType == GroupMembershipType.Direct ||
                                        _profile.GetNestedMembers == false && Perm.Principal.GroupMembers[j].MembershipType == GroupMembershipType.Nested)
                                    {
                                        Perm.Principal.GroupMembers.RemoveAt(j);
                                    }
                                }
                            }
                        }
                    }

                    _securityService.PopulateGroupMemberPermissions(CurrentObject);

                    if (Parent != null)
                    {
                        Parent.AddChildObject(CurrentObject);
                    }
                }

                // Children are walked even when IgnoreCurrent skipped the current entry. This
                // overload checks no cancellation, so it always runs to the end of the subtree.
                foreach (DirectoryEntry ChildDE in CurrentDE.Children)
                {
                    try
                    {
                        // Children are always called with ThrowOnError false, so a failing child
                        // is logged and never ends the walk of its parent; only the first call's
                        // own setting can rethrow.
                        RecursiveGetADObjects(ChildDE, CurrentLevel + 1, false, CurrentObject, SchemaRoot, ExtRightsRoot, false);
                    }
                    finally
                    {
                        ChildDE.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Unexpected error processing object: " + CurrentDE.Path);
                // Rethrowing keeps the stack trace; without the flag the error is only logged and
                // the method returns normally.
                if (ThrowOnError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the root of the report tree for distinguishedName, or null when the run is
        /// cancelled or the start object is skipped. Directory errors are logged and rethrown to
        /// the caller. isRootDomain is not read.
        /// </summary>
        public async Task<ADObject> GenerateReportAsync(string distinguishedName, bool isRootDomain = false)
        {
            // Use mock data if requested
            if (_useMockData || UseMock)
            {
                _log.LogDebug($"[MOCK] Generating mock report for {distinguishedName}");
                
                // simulate some delay
                for (int i = 1; i <= 5; i++)
                {
                    if (CancelReport) return null;
                    _progress?.Report(new ProgressChangedArgs($"Objects processed", $"{i * 20}%"));
                    await System.Threading.Tasks.Task.Delay(1000);
                }
                
                return MockDataGenerator.CreateMockRootObject(_securityService.SelectedReport, "DC=syverio,DC=local");
            }

            _log.LogDebug("Starting GenerateReportAsync for " + distinguishedName);
            try
            {
                // Binds to the start object through the controller chosen in Initialize, so the
                // search and traversal below read from the same server as rootDSE.
                using (DirectoryEntry CurrentDE = new DirectoryEntry("LDAP://" + dcName + "/" + distinguishedName))
                {
                    CurrentDE.AuthenticationType = AuthenticationTypes.Secure;

                    if (_profile.UseCredentials == true)
                    {
                        var Credentials = _profile.GetCredentials();
                        if (Credentials != null)
                        {
                            CurrentDE.Username = Credentials.UserName;
                            CurrentDE.Password = Credentials.Password;
                        }
                    }

                    // The schema root and the Extended-Rights container under the configuration
                    // context are passed down with every object for the security service to use.
                    using (var SchemaRoot = new DirectoryEntry("LDAP://" + dcName + "/" + schemaNamingContext))
                    using (var ExtRightsRoot = new DirectoryEntry("LDAP://" + dcName + "/CN=Extended-Rights," + configurationNamingContext))
                    {
                        // Each DirectoryEntry binds with its own credentials, so the profile
                        // credentials are set on these two entries as well as on CurrentDE.
                        if (_profile.UseCredentials == true)
                        {
                            var Credentials = _profile.GetCredentials();
                            if (Credentials != null)
                            {
                                SchemaRoot.Username = Credentials.UserName;
                                SchemaRoot.Password = Credentials.Password;
                                ExtRightsRoot.Username = Credentials.UserName;
                                ExtRightsRoot.Password = Credentials.Password;
                            }
                        }

                        _log.LogDebug("Got all DE, now start RecursiveGetADObjects");
                        // Builds the full tree from the start object; in the custom-filter branch
                        // below, the filtered root is returned instead.
                        ADObject rootReport = RecursiveGetADObjects(CurrentDE, null, SchemaRoot, ExtRightsRoot);

                        // Apply custom filter if specified
                        if (_profile.ScanTarget == ScanTargetObjects.CustomFilter)
                        {
                            // Create a new search to apply the custom filter
                            using (var searcher = new DirectorySearcher(CurrentDE))
                            {
                                // The search is rooted at CurrentDE, so it runs on the same
                                // controller with the same credentials as the traversal.
                                searcher.Filter = _profile.CustomLdapFilter;
                                searcher.SearchScope = GetSearchScopeFromScanDepth(_profile.ScanDepth);

                                using (var results = searcher.FindAll())
                                {
                                    // Create a new root object for filtered results
                                    var filteredRoot = new ADObject()
                                    {
                                        Path = distinguishedName,
                                        DistinguishedName = distinguishedName,
                                        ObjectType = ADObjectType.Container
                                    };

                                    // A match inside another match's subtree is read with that
                                    // subtree, so it is not added again under the root.
                                    var matches = results.Cast<SearchResult>().ToList();
                                    // Collects every matched DN, ignoring case, so that each
                                    // result can be checked against the others.
                                    var matchedNames = new HashSet<string>(matches.Select(m => Convert.ToString(m.Properties["distinguishedName"][0])), StringComparer.OrdinalIgnoreCase);
                                    foreach (SearchResult result in matches)
                                    {
                                        var resultName = Convert.ToString(result.Properties["distinguishedName"][0]);
                                        // Looks at each suffix that follows a comma, which is each
                                        // ancestor DN. For example, "OU=A,OU=B,DC=x" is skipped
                                        // when "OU=B,DC=x" also matched, because the traversal of
                                        // OU=B already covers it.
                                        if (Enumerable.Range(0, resultName.Length).Any(i => resultName[i] == ',' && matchedNames.Contains(resultName[(i + 1)..]))) continue;
                                        using (var resultDE = result.GetDirectoryEntry())
                                        {
                                            // Each top-level match is walked with its full subtree
                                            // and linked directly under filteredRoot, which has no
                                            // directory entry of its own.
                                            RecursiveGetADObjects(resultDE, filteredRoot, SchemaRoot, ExtRightsRoot);
                                        }
                                    }
                                    if (CancelReport == true) return null;
                                    return filteredRoot;
                                }
                            }
                        }
                        // Apply object type filtering for predefined scan targets
                        else if (rootReport != null && _profile.ScanTarget != ScanTargetObjects.AllObjects)
                        {
                            // Pruning happens only for the type-specific targets; AllObjects keeps
                            // the tree as it was built, and a null root is returned unchanged.
                            FilterObjectHierarchy(rootReport, _profile.ScanTarget);
                        }

                        if (CancelReport == true) return null;
                        return rootReport;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $"Failed to generate report for {distinguishedName}");
                throw;
            }
        }

        /// <summary>
        /// Prunes the tree bottom-up. Each child's subtree is filtered first, and only then is the
        /// child itself judged. For example, with OrganizationalUnits as the target, an OU holding
        /// only a container that holds one user loses the user, then the container, because the
        /// container becomes empty. A container that still holds an OU is kept.
        /// </summary>
        private void FilterObjectHierarchy(ADObject obj, ScanTargetObjects scanTarget)
        {
            if (obj.Children != null && obj.Children.Count > 0)
            {
                // Removals are collected and applied after the loop, because removing from
                // obj.Children while enumerating it would throw.
                var childrenToRemove = new System.Collections.Generic.List<ADObject>();
                foreach (var child in obj.Children)
                {
                    FilterObjectHierarchy(child, scanTarget);
                    if (!ShouldIncludeObject(child, scanTarget))
                    {
                        // Only remove if it doesn't have children that should be included
                        if (child.Children == null || child.Children.Count == 0)
                        {
                            childrenToRemove.Add(child);
                        }
                    }
                }

                foreach (var childToRemove in childrenToRemove)
                {
                    obj.Children.Remove(childToRemove);
                }
            }
        }
    }
}
