using ADPermissionsReporter.Core;
using ADPermissionsReporter.Database;
using ADPermissionsReporter.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;

namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// One run of a profile: every scanned object, access entry and principal is stored under it.
    /// </summary>
    public class Report
    {
        /// <summary>
        /// Lookups SecurityProcessingService keeps for one walk; not stored.
        /// </summary>
        public class ReportCache
        {
            public ConcurrentDictionary<string, ADSchemaEntry> ClassCache = new(StringComparer.OrdinalIgnoreCase);
            public ConcurrentDictionary<string, ADSchemaEntry> ExtendedRightsCache = new(StringComparer.OrdinalIgnoreCase);
            public ConcurrentDictionary<string, ADSchemaEntry> AttributeCache = new(StringComparer.OrdinalIgnoreCase);
            public ConcurrentDictionary<string, ADPrincipal> PrincipalCache = new(StringComparer.OrdinalIgnoreCase);
            public ConcurrentDictionary<string, List<GroupMember>> GroupMembersCache = new(StringComparer.OrdinalIgnoreCase);
            public ConcurrentDictionary<string, NativeNetwork.DomainControllerInfo> DomainDetailsCache = new(StringComparer.OrdinalIgnoreCase);
        }

        public readonly ReportCache Cache = new();

        public int Id { get; set; }
        public int ProfileId { get; set; }
        public Profile? Profile { get; set; }
        public DateTime ReportCreatedDT { get; set; }

        /// <summary>
        /// Every object of the report, roots and descendants alike.
        /// </summary>
        public List<ADObject> Objects { get; set; } = [];
        public List<ADPrincipal> Principals { get; set; } = [];

        /// <summary>
        /// The objects the walks started from.
        /// </summary>
        [NotMapped]
        public IEnumerable<ADObject> RootObjects => Objects.Where(o => o.Parent == null);

        /// <summary>
        /// Stores the report with the trees under roots, their access entries and principals.
        /// </summary>
        public async Task SaveAsync(SQLiteDbContext db, IEnumerable<ADObject> roots)
        {
            Objects = roots.SelectMany(r => r.SelfAndDescendants).Distinct().ToList();
            var principals = new HashSet<ADPrincipal>(ReferenceEqualityComparer.Instance);
            foreach (var ace in Objects.SelectMany(o => o.ACL))
                CollectPrincipal(ace.Principal, principals);
            Principals = principals.ToList();

            if (Profile is not null && db.Entry(Profile).State == EntityState.Detached)
                db.Attach(Profile);
            if (Id == 0)
                db.Reports.Add(this);
            // Entries get their report's key once it is known.
            await db.SaveChangesAsync();
            foreach (var ace in Objects.SelectMany(o => o.ACL))
                ace.ReportId = Id;
            await db.SaveChangesAsync();
        }

        private static void CollectPrincipal(ADPrincipal? principal, HashSet<ADPrincipal> principals)
        {
            if (principal is null || !principals.Add(principal))
                return;
            foreach (var member in principal.GroupMembers)
                CollectPrincipal(member.Principal, principals);
        }

        /// <summary>
        /// Loads a saved report with its profile, objects, access entries and principals from the
        /// database file at databasePath; an empty path is the program's own database.
        /// </summary>
        public static async Task<Report> LoadAsync(int reportId, string databasePath)
        {
            using var db = SQLiteDbContext.Create(databasePath);
            return await LoadAsync(db, reportId);
        }

        public static async Task<Report> LoadAsync(SQLiteDbContext db, int reportId)
        {
            var report = await db.Reports
                .Include(r => r.Profile).ThenInclude(p => p!.EntryPoints)
                .Include(r => r.Objects).ThenInclude(o => o.ACL)
                .Include(r => r.Principals).ThenInclude(p => p.GroupMembers)
                .AsSplitQuery()
                .AsNoTrackingWithIdentityResolution()
                .FirstOrDefaultAsync(r => r.Id == reportId)
                ?? throw new InvalidOperationException($"Report {reportId} was not found.");

            // Member entries are not stored; they are rebuilt from the principals' members.
            var security = new SecurityProcessingService(NullLogger<SecurityProcessingService>.Instance);
            foreach (var adObject in report.Objects)
            {
                adObject.Children = adObject.Children.OrderBy(c => c.Id).ToList();
                security.PopulateGroupMemberPermissions(adObject);
            }
            return report;
        }
    }
}
