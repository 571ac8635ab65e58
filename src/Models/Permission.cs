/*
 * Models one access control entry on a directory object. It holds the stored fields (object,
 * principal, report ids, rights, inheritance, apply-to scope) and turns the raw
 * ActiveDirectoryRights bits into readable text. GetIndividualPermissionsDescriptions does the
 * core work: it maps each set rights bit to a phrase. BasicPermissionsList, IndividualPermissions,
 * PermissionEditorView, the summary text and the background brush all build on its output. Several
 * getters keep their first result in private fields, so later changes to RawPermissionsInt,
 * TargetType or TargetDisplayName are not seen until that field is null or, for some, empty.
 * Entries held in AdditionalPermissions are folded into the summary, the editor list and the
 * combined text.
 */
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using System.DirectoryServices;
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;
using ADPermissionsReporter.Utils;

namespace ADPermissionsReporter.Models
{
    public partial class Permission : ObservableObject
    {
        /// <summary>
        /// The CommunityToolkit source generator turns each [ObservableProperty] field into a
        /// public PascalCase property with change notification, here ChildClassInheritingType. The
        /// rest of the class reads those generated properties.
        /// </summary>
        [ObservableProperty] private ADSchemaEntry.SchemaEntryType? childClassInheritingType;

        /// <summary>
        /// Passed to GetApplyToDisplayText as the child class name. When it is null, the apply-to
        /// text falls back to its unknown-type wording.
        /// </summary>
        [ObservableProperty] private string? childClassInheritingDisplayName;

        /// <summary>
        /// Compared case-insensitively by IsEqualTo and IsEqualOtherThanPermissions, so two GUID
        /// strings that differ only in letter case count as equal.
        /// </summary>
        [ObservableProperty] private string? childClassInheritingGUID;

        /// <summary>
        /// Chooses the wording for Read and Write phrases. Attribute gives "... property",
        /// PropertySet gives "... properties", and anything else, including null, gives the bare
        /// name. PropertySet also decides whether an extended right is listed.
        /// </summary>
        [ObservableProperty] private ADSchemaEntry.SchemaEntryType? targetType;

        /// <summary>
        /// When null, every rights phrase uses its all-objects form, such as "Read all properties".
        /// When set, the phrases name this target instead.
        /// </summary>
        [ObservableProperty] private string? targetDisplayName;

        /// <summary>
        /// Part of IsEqualTo but not of IsEqualOtherThanPermissions.
        /// </summary>
        [ObservableProperty] private string? targetGUID;

        public int Id { get; set; }
        /// <summary>
        /// Foreign keys for Object, Principal and the owning report.
        /// </summary>
        public int ObjectId { get; set; }
        public int PrincipalId { get; set; }
        public int ReportId { get; set; }
        public virtual ADObject Object { get; set; }
        public virtual ADPrincipal Principal { get; set; }
        public AccessControlType AccessType { get; set; }
        public ActiveDirectoryRights AccessRights { get; set; }
        public bool IsInherited { get; set; }
        public DateTime Modified { get; set; }
        public AceQualifier AceType { get; set; }
        public Guid? ObjectType { get; set; }
        /// <summary>
        /// Stored as a plain int. RawPermissions casts it to ActiveDirectoryRights for every bit
        /// test in this class.
        /// </summary>
        public int RawPermissionsInt { get; set; }
        /// <summary>
        /// True means Allow, matching BasicPermission.AllowOrDeny. It is copied onto every
        /// BasicPermission this class builds.
        /// </summary>
        public bool AllowOrDeny { get; set; }
        public bool ApplyToDirectChildrenOnly { get; set; }
        public ApplyToType ApplyTo { get; set; }
        /// <summary>
        /// Extra entries whose rights are folded into the summary text, the editor view and
        /// CombinedPermissionsText. Null and empty are both treated as none.
        /// </summary>
        public List<Permission>? AdditionalPermissions { get; set; }
        public bool IsGroupMember { get; set; }

        // Properties for accessing Relational Derived Properties
        public bool Disabled => Principal.Disabled;
        /// <summary>
        /// These read straight through Principal with no null check, so Principal must be loaded
        /// before they are bound or read.
        /// </summary>
        public string TypeString => Principal.TypeString;
        public string DisplayName => Principal.DisplayName;

        /// <summary>
        /// Joins the names from BasicPermissionsList with ", " in the order
        /// GetIndividualPermissionsDescriptions produced them. The result is not sorted and leaves
        /// out AdditionalPermissions.
        /// </summary>
        public string BasicPermissions => GetBasicPermissionsString();

        private string? _PermissionDisplayTextSummary;
        public string PermissionDisplayTextSummary
        {
            get
            {
                // The cache is rebuilt whenever it is null or empty, so an empty result is never
                // stored and ResetDisplayTextSummary forces a rebuild.
                if (string.IsNullOrEmpty(_PermissionDisplayTextSummary))
                {
                    List<string> BasicPermissionNames = [];
                    // Names come from each entry's cached BasicPermissionsList, so a reset alone
                    // will not pick up changed raw rights on an entry whose list was already
                    // built.
                    BasicPermissionNames.AddRange(BasicPermissionsList.Select(p => p.Name).ToList());
                    if (AdditionalPermissions != null && AdditionalPermissions.Count > 0)
                    {
                        foreach (Permission additional in AdditionalPermissions)
                        {
                            if (additional.BasicPermissionsList != null)
                            {
                                BasicPermissionNames.AddRange(additional.BasicPermissionsList.Select(p => p.Name));
                            }
                        }
                    }
                    if (BasicPermissionNames.Count == 0)
                    {
                        // Returned without caching, so the next read repeats the whole
                        // computation.
                        return string.Empty;
                    }
                    // Duplicates across this entry and the additional entries are dropped before
                    // sorting, so the counts below are counts of distinct phrases.
                    BasicPermissionNames = BasicPermissionNames.Distinct().ToList();
                    BasicPermissionNames.Sort();
                    if (BasicPermissionNames.Count == 1)
                    {
                        _PermissionDisplayTextSummary = BasicPermissionNames[0];
                    }
                    else if (BasicPermissionNames.Count == 2)
                    {
                        _PermissionDisplayTextSummary = BasicPermissionNames[0] + ", " + BasicPermissionNames[1];
                    }
                    else if (BasicPermissionNames.Count == 3)
                    {
                        // With exactly three distinct names, the third is summarised in the
                        // singular as "1 more permission".
                        _PermissionDisplayTextSummary = BasicPermissionNames[0] + ", " + BasicPermissionNames[1] + ", and 1 more permission";

                    }
                    else
                    {
                        // Example: the sorted names Delete, List contents, Modify owner and Read
                        // permissions give "Delete, List contents, and 2 more permissions".
                        _PermissionDisplayTextSummary = BasicPermissionNames[0] + ", " + BasicPermissionNames[1] + ", and " + (BasicPermissionNames.Count - 2) + " more permissions";
                    }
                }
                return _PermissionDisplayTextSummary;
            }
        }
        /// <summary>
        /// Uses the current ApplyTo and child class name on each read. Nothing is cached.
        /// </summary>
        public string ApplyToDisplayText => GetApplyToDisplayText(ApplyTo, ChildClassInheritingDisplayName);
        public ADObjectType Type => Principal.Type;

        
        /// <summary>
        /// Static, so each brush is created once and shared by every Permission instance.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush FullControlColor = 
            new(System.Windows.Media.Color.FromRgb(239, 154, 154)); // Light Red (#EF9A9A)
        private static readonly System.Windows.Media.SolidColorBrush SpecialColor = 
            new(System.Windows.Media.Color.FromRgb(129, 212, 250)); // Light Blue (#81D4FA)
        private static readonly System.Windows.Media.SolidColorBrush ModifyColor = 
            new(System.Windows.Media.Color.FromRgb(255, 245, 157)); // Light Yellow (#FFF59D)
        private static readonly System.Windows.Media.SolidColorBrush ReadColor = 
            new(System.Windows.Media.Color.FromRgb(165, 214, 167)); // Light Green (#A5D6A7)        
        public System.Windows.Media.SolidColorBrush BasicPermissionsBGColor
        {
            get
            {
                // "Full control" appears only when every GenericAll bit is set, because
                // GetIndividualPermissionsDescriptions then returns that single phrase. Any other
                // set of rights, even an empty one, yields ReadColor.
                var FullControlPerm = BasicPermissionsList.FirstOrDefault(x => x.Name == "Full control");
                if (FullControlPerm != null)
                {
                    return FullControlColor;
                }
                else
                {
                    return ReadColor;
                }

            }
        }

        public ActiveDirectoryRights RawPermissions
        {
            get
            {
                // Example: RawPermissionsInt 48 becomes ReadProperty | WriteProperty (16 + 32).
                return (ActiveDirectoryRights)RawPermissionsInt;
            }
        }

        private List<string>? _IndividualPermissions;
        public List<string> IndividualPermissions
        {
            get
            {
                // Recomputed when null or empty, so a permission with no recognised bits runs the
                // description method on every read.
                if (_IndividualPermissions == null || _IndividualPermissions.Count == 0)
                {
                    _IndividualPermissions = GetIndividualPermissionsDescriptions(RawPermissions, TargetType, TargetDisplayName);
                }
                return _IndividualPermissions;
            }
        }

        /// <summary>
        /// This provides a simplified list of Basic Permissions for Display
        /// </summary>
        private List<BasicPermission>? _basicPermissionsList;      
        [NotMapped] public List<BasicPermission> BasicPermissionsList
        {
            get
            {
                // Unlike IndividualPermissions, this list is kept once created, even if empty. It
                // reflects the rights and target at first access.
                if (_basicPermissionsList != null)
                {
                    return _basicPermissionsList;
                }
                _basicPermissionsList = [];
                // Built from its own call rather than from IndividualPermissions, so the two
                // caches are separate lists.
                var indivP = GetIndividualPermissionsDescriptions(RawPermissions, TargetType, TargetDisplayName);
                foreach (var p in indivP)
                {
                    _basicPermissionsList.Add(new BasicPermission { Name = p, AllowOrDeny = AllowOrDeny });
                }

                return _basicPermissionsList;
            }
        }

        /// <summary>
        /// This returns a stable list for the editor view, and does not get regenerated when the permission changes.
        /// </summary>
        private List<BasicPermission>? _PermissionEditorView;
        [NotMapped] public List<BasicPermission> PermissionEditorView
        {
            get
            {
                // Stays fixed after the first non-empty build. Later edits to the rights or the
                // additional permissions do not change it.
                if (_PermissionEditorView == null || _PermissionEditorView.Count == 0)
                {
                    List<BasicPermission> returnList = [];

                    string[] indivP = IndividualPermissions.ToArray();
                    foreach (var p in indivP)
                    {
                        returnList.Add(new BasicPermission { AllowOrDeny = AllowOrDeny, Name = p });
                    }
                    if (AdditionalPermissions != null)
                    {
                        foreach (Permission addPerm in AdditionalPermissions)
                        {
                            // Unlike the summary, duplicates across entries are kept, so the same
                            // phrase can appear more than once.
                            indivP = addPerm.IndividualPermissions.ToArray();
                            foreach (var p in indivP)
                            {
                                returnList.Add(new BasicPermission { AllowOrDeny = AllowOrDeny, Name = p });
                            }
                        }
                    }
                    // Sorts with BasicPermission.CompareTo, which delegates to
                    // PermissionStringComparer.ComparePermissionString.
                    returnList.Sort();
                    _PermissionEditorView = returnList;
                }

                return _PermissionEditorView;
            }
        }

        /// <summary>
        /// Defaults to 1 and is excluded from the database mapping. Nothing in this class changes
        /// it.
        /// </summary>
        [NotMapped] public int CombinedPermissionsCount { get; set; } = 1;

        public ObservableCollection<Permission> GroupMemberPermissions { get; } = [];
        /// <summary>
        /// Depends only on its arguments. ApplyToDisplayText passes in the instance's own ApplyTo
        /// and child class name.
        /// </summary>
        public string GetApplyToDisplayText(ApplyToType ApplyTo, string? ChildClass)
        {
            switch (ApplyTo)
            {
                case ApplyToType.ThisObjectAndAllChildren:
                    return ("This object and all child objects");
                case ApplyToType.ThisObjectOnly:
                    return ("This object only");
                case ApplyToType.ChildrenOnly:
                    return ("Child objects only");
                case ApplyToType.SpecificClassOnly:
                    // Both class-specific cases need the child class name. A null name gives fixed
                    // placeholder wording rather than an exception.
                    if (ChildClass != null)
                    {
                        return (ChildClass + " child objects");
                    }
                    else
                    {
                        return ("Unknown type of child objects");
                    }
                case ApplyToType.ThisObjectAndSpecificChildClass:
                    if (ChildClass != null)
                    {
                        return ("This object and " + ChildClass + " child objects");
                    }
                    else
                    {
                        return ("This object and <unknown type> child objects");
                    }
                // Any other ApplyToType value shows as "Unknown".
                default:
                    return "Unknown";
            }
        }

        public string CombinedPermissionsText
        {
            get
            {
                if (AdditionalPermissions == null || AdditionalPermissions.Count == 0)
                {
                    // Enum ToString on a flags value lists the names of the set flags; for
                    // example, 48 gives "ReadProperty, WriteProperty".
                    return (RawPermissions.ToString());
                }
                else
                {
                    List<Permission> allPermissions = [this];
                    allPermissions.AddRange(AdditionalPermissions);
                    // Distinct works on whole strings, not on single flags. Entries 48 and 16 give
                    // "ReadProperty, WriteProperty" and "ReadProperty", which sort and join to
                    // "ReadProperty, ReadProperty, WriteProperty".
                    var ordered = allPermissions.Select(p => p.RawPermissions.ToString()).Distinct().OrderBy(p => p);

                    return (string.Join(", ", ordered));
                }
            }
        }

        public bool ContainsPermission(ActiveDirectoryRights adr)
        {
            // Tests only this entry's own rights. AdditionalPermissions are not consulted.
            return ContainsPermission(RawPermissions, adr);
        }

        private string GetBasicPermissionsString()
        {
            return string.Join(", ", BasicPermissionsList.Select(p => p.Name));
        }


        public bool HasGroupMembers
        {
            get
            {
                // A null Principal, a non-group type, or a null or empty member list all give
                // false.
                if (Principal?.Type == ADObjectType.Group)
                {
                    if (Principal?.GroupMembers != null)
                    {
                        return (Principal.GroupMembers.Count > 0);
                    }
                }

                return false;
            }
        }



        public static bool ContainsPermission(ActiveDirectoryRights SourcePermissions, ActiveDirectoryRights Check)
        {
            // Every bit of Check must be present, not just one. Source 20 (ListChildren |
            // ReadProperty) masked with GenericRead 131220 gives 20, not 131220, so the result is
            // false.
            return (SourcePermissions & Check) == Check;

        }

        // Call this method to reset the display text cache
        public void ResetDisplayTextSummary()
        {
            // Clears only the summary cache. BasicPermissionsList, IndividualPermissions and
            // PermissionEditorView keep their cached lists.
            _PermissionDisplayTextSummary = null;
        }

        // Returns true if the permissions are equal, allowing to ignore inheritance
        public bool IsEqualTo(Permission? other, bool ignoreInheritance)
        {
            if (other == null)
            {
                return false;
            }

            // Handle inheritance comparison
            bool inheritanceMatch = ignoreInheritance || IsInherited == other.IsInherited;

            // Check all properties
            return AllowOrDeny == other.AllowOrDeny &&
                   ApplyTo == other.ApplyTo &&
                   RawPermissions == other.RawPermissions &&
                   ApplyToDirectChildrenOnly == other.ApplyToDirectChildrenOnly &&
                   inheritanceMatch &&
                   CompareSchemaEntry(ChildClassInheritingGUID, other.ChildClassInheritingGUID) &&
                   CompareSchemaEntry(TargetGUID, other.TargetGUID) &&
                   ComparePrincipal(Principal, other.Principal);
        }

        // Returns true if the permissions are equal aside from the Permissions (not ignoring inheritance)
        public bool IsEqualOtherThanPermissions(Permission? other)
        {
            // Unlike IsEqualTo, this comparison leaves out both TargetGUID and RawPermissions, and
            // inheritance always has to match.
            if (other == null)
            {
                return false;
            }

            // Check all properties aside from the RawPermissions
            return AllowOrDeny == other.AllowOrDeny && ApplyTo == other.ApplyTo &&
                   IsInherited == other.IsInherited && ApplyToDirectChildrenOnly == other.ApplyToDirectChildrenOnly &&
                   CompareSchemaEntry(ChildClassInheritingGUID, other.ChildClassInheritingGUID) &&
                   ComparePrincipal(Principal, other.Principal);
        }

        // Helper method to compare schema entries handling nulls
        private bool CompareSchemaEntry(string? first, string? second)
        {
            // Two nulls count as a match, so entries that both lack the GUID compare equal.
            if (first == null && second == null)
            {
                return true; // both null
            }

            if (first == null || second == null)
            {
                return false; // one is null, the other is not
            }

            // Compare non-null GUIDs ignoring case
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        // Helper method to compare principals handling nulls and checking Sid
        private bool ComparePrincipal(ADPrincipal? first, ADPrincipal? second)
        {
            // Principals match by SID string alone. Their other fields are ignored.
            if (first == null && second == null)
            {
                return true; // both null
            }

            if (first == null || second == null)
            {
                return false; // one is null, the other is not
            }

            // Compare non-null Sids ignoring case
            return string.Equals(first.SidString, second.SidString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a rights mask into readable phrases in a fixed order: create and delete child,
        /// delete, delete subtree, read, write, extended rights, validated writes, list, read
        /// permissions, modify permissions, modify owner. The target name and type choose between
        /// all-objects and target-specific wording. Example: GenericRead (131220 = ListChildren 4 +
        /// ReadProperty 16 + ListObject 128 + ReadControl 131072) with no target gives Read all
        /// properties, List contents, List object, Read permissions.
        /// </summary>
        public static List<string> GetIndividualPermissionsDescriptions(ActiveDirectoryRights RawPermissions, ADSchemaEntry.SchemaEntryType? targetType,
            string? targetDisplayName)
        {
            List<string> outputList = new();
            // Full Control Check
            if ((RawPermissions & ActiveDirectoryRights.GenericAll) == ActiveDirectoryRights.GenericAll)
        {
            // GenericAll needs all of its bits. A mask missing any one of them falls through to
            // the individual checks below.
            outputList.Add("Full control");
            return outputList; // Return only Full Control, as it includes all other permissions
        }

            // Individual permissions checks
            if ((RawPermissions & ActiveDirectoryRights.CreateChild) == ActiveDirectoryRights.CreateChild)
            {
                // With a target, its name goes into the phrase; for example, a target X gives
                // "Create child X objects".
                outputList.Add(targetDisplayName == null ? "Create all child objects" : "Create child " + targetDisplayName + " objects");
            }
            if ((RawPermissions & ActiveDirectoryRights.DeleteChild) == ActiveDirectoryRights.DeleteChild)
            {
                outputList.Add(targetDisplayName == null ? "Delete all child objects" : "Delete child " + targetDisplayName + " objects");
            }
            if ((RawPermissions & ActiveDirectoryRights.Delete) == ActiveDirectoryRights.Delete)
            {
                outputList.Add("Delete");
            }
            if ((RawPermissions & ActiveDirectoryRights.DeleteTree) == ActiveDirectoryRights.DeleteTree)
            {
                outputList.Add("Delete subtree");
            }
            // Handle Read Property (Generic Read)
            if ((RawPermissions & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty)
            {
                if (targetDisplayName == null)
                {
                    outputList.Add("Read all properties");
                }
                else
                {
                    if (targetType == ADSchemaEntry.SchemaEntryType.Attribute)
                    {
                        outputList.Add("Read " + targetDisplayName + " property");
                    }
                    else if (targetType == ADSchemaEntry.SchemaEntryType.PropertySet)
                    {
                        outputList.Add("Read " + targetDisplayName + " properties");
                    }
                    else
                        outputList.Add("Read " + targetDisplayName);
                }
            }

            // Handle Write Property (Generic Write)
            if ((RawPermissions & ActiveDirectoryRights.WriteProperty) == ActiveDirectoryRights.WriteProperty)
            {
                if (targetDisplayName == null)
                {
                    outputList.Add("Write all properties");
                }
                else
                {
                    if (targetType == ADSchemaEntry.SchemaEntryType.Attribute)
                    {
                        outputList.Add("Write " + targetDisplayName + " property");
                    }
                    else if (targetType == ADSchemaEntry.SchemaEntryType.PropertySet)
                    {
                        outputList.Add("Write " + targetDisplayName + " properties");
                    }
                    else
                        outputList.Add("Write " + targetDisplayName);
                }
            }
            
            // ControlAccess rights map to Extended Rights
            if ((RawPermissions & ActiveDirectoryRights.ExtendedRight) == ActiveDirectoryRights.ExtendedRight)
            {
                // Example: a PropertySet target with ReadProperty and ExtendedRight lists only
                // "Read X properties". An Attribute target, or a PropertySet with neither read nor
                // write, also lists the bare name X. Because && binds tighter than ||, any
                // non-PropertySet target always qualifies.
                if (targetDisplayName != null)
                {
                    // When you grant Generic Read or Generic Write on a particular property set, the property set is already
                    // shown as Read <PropertySet> or Write <PropertySet> properties, so to avoid duplicates the Extended Right
                    // is only added when neither is granted, or when the target is not a property set
                    if (!ContainsPermission(RawPermissions, ActiveDirectoryRights.ReadProperty) && 
                            !ContainsPermission(RawPermissions, ActiveDirectoryRights.WriteProperty) || targetType != ADSchemaEntry.SchemaEntryType.PropertySet)
                    {
                        outputList.Add(targetDisplayName);
                    }
                }
                else
                {
                    outputList.Add("All extended rights");
                }
            }

            // Self also maps to Validated Write
            if ((RawPermissions & ActiveDirectoryRights.Self) == ActiveDirectoryRights.Self)
            {
                if (targetDisplayName == null)
                {
                    outputList.Add("All validated writes");
                }
                else
                {
                    // Prevents a doubled prefix. A target already named "Validated write to X" is
                    // used as is, while a target named X becomes "Validated write to X".
                    if (targetDisplayName.StartsWith("Validated write to ", StringComparison.OrdinalIgnoreCase))
                    {
                        outputList.Add(targetDisplayName);
                    }
                    else
                    {
                        outputList.Add("Validated write to " + targetDisplayName);
                    }
                }
            }
            if ((RawPermissions & ActiveDirectoryRights.ListChildren) == ActiveDirectoryRights.ListChildren)
            {
                outputList.Add("List contents");
            }
            if ((RawPermissions & ActiveDirectoryRights.ListObject) == ActiveDirectoryRights.ListObject)
            {
                outputList.Add("List object");
            }
            if ((RawPermissions & ActiveDirectoryRights.ReadControl) == ActiveDirectoryRights.ReadControl)
            {
                outputList.Add("Read permissions");
            }
            if ((RawPermissions & ActiveDirectoryRights.WriteDacl) == ActiveDirectoryRights.WriteDacl)
            {
                outputList.Add("Modify permissions");
            }
            if ((RawPermissions & ActiveDirectoryRights.WriteOwner) == ActiveDirectoryRights.WriteOwner)
            {
                outputList.Add("Modify owner");
            }

            // Empty when no recognised bit is set. The cache checks above treat an empty list as
            // not yet built.
            return outputList;
        }
    }

    /// <summary>
    /// Holds one display phrase and whether it allows or denies. Instances sort through CompareTo.
    /// </summary>
    public class BasicPermission : IComparable<BasicPermission>
    {
        public string Name { get; set; }
        public bool AllowOrDeny { get; set; } // True, if it's an Allow permission, False if it's a Deny Permission
        public bool IsDeny => !AllowOrDeny;

        public int CompareTo(BasicPermission? other)
        {
            if (other != null)
            {
                return PermissionStringComparer.ComparePermissionString(Name, other.Name);
            }
            else
            {
                // A null other sorts after this instance.
                return -1;
            }
        }
    }
    /// <summary>
    /// Plain holder of text fields and boolean flags with no logic of its own. ParentGroupPath is
    /// the only property given a default.
    /// </summary>
    public class PrincipalObjectPermission
    {
        public string Name { get; set; } // Name of the security principal

        public string Path { get; set; }  // Open path to the group

        public string Owner { get; set; }  // Owner of the group

        public string Inheritance { get; set; }  // Yes, No

        public string AllowText { get; set; }  // Allow 

        public string PermissionInherited { get; set; }  // Use for group

        public string AppliesToText { get; set; }  // This folder, subfolders and files, etc.

        public bool BPFullControl { get; set; }
        public bool BPModify { get; set; }

        public bool BPReadAndExecute { get; set; }

        public bool BPListFolderContents { get; set; }
        public bool BPRead { get; set; }

        public bool BPWrite { get; set; }

        public bool BPSpecial { get; set; }

        public bool APFullControl { get; set; }

        public bool APExecuteFile { get; set; }

        public bool APReadData { get; set; }

        public bool APReadAttributes { get; set; }
        public bool APReadExtendedAttributes { get; set; }
        public bool APWriteData { get; set; }
        public bool APAppendData { get; set; }
        public bool APWriteAttributes { get; set; }
        public bool APWriteExtendedAttributes { get; set; }
        public bool APDeleteSubdirectoriesAndFiles { get; set; }
        public bool APDelete { get; set; }
        public bool APReadPermissions { get; set; }
        public bool APChangePermissions { get; set; }
        public bool APTakeOwnership { get; set; }
        public string ParentGroupPath { get; set; } = string.Empty;  // Use for the group member folders
    }
}
