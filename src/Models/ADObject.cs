using System.ComponentModel.DataAnnotations.Schema;

namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// One directory object of a report, with its access entries and its children in the tree.
    /// </summary>
    public class ADObject
    {
        public int Id { get; set; }
        public int ReportId { get; set; }
        public int? ParentId { get; set; }
        public ADObject? Parent { get; set; }
        public List<ADObject> Children { get; set; } = [];

        public string? Path { get; set; }
        public string? DistinguishedName { get; set; }
        public string? ObjectClass { get; set; }
        public ADObjectType ObjectType { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public bool ShowInAdvancedViewOnly { get; set; }
        public bool InheritsPermissions { get; set; }
        public string? OwnerDomainAndUsername { get; set; }
        public string? OwnerSID { get; set; }

        public List<Permission> ACL { get; set; } = [];

        public void AddChildObject(ADObject child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        /// <summary>
        /// This object and every object below it, parents first.
        /// </summary>
        [NotMapped]
        public IEnumerable<ADObject> SelfAndDescendants => Children.SelectMany(c => c.SelfAndDescendants).Prepend(this);
    }
}
