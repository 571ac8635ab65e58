/*
 * Maps the program's entities onto one SQLite database file and hands out contexts on it.
 * OnModelCreating sets every relationship to cascade. Deleting a profile clears its credential,
 * entry points and saved reports. Deleting a report clears its object tree, access entries,
 * principals and memberships. Members of Permission that are used only at run time get no columns.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace ADPermissionsReporter.Database
{
    /// <summary>
    /// The program's SQLite database: settings, profiles with their credentials and entry points,
    /// and saved reports with their objects, access entries and principals.
    /// </summary>
    public class SQLiteDbContext : DbContext
    {
        public const string DatabaseFileName = "ADPermissionsReporter.db";

        public DbSet<UserSetting> UserSettings { get; set; }
        public DbSet<Profile> Profiles { get; set; }
        public DbSet<ProfileCredential> ProfileCredentials { get; set; }
        public DbSet<AuditEntryPoint> AuditEntryPoints { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<ADObject> ADObjects { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<ADPrincipal> Principals { get; set; }
        public DbSet<GroupMember> GroupMembers { get; set; }

        public SQLiteDbContext(DbContextOptions<SQLiteDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// The program's database file in the local application data folder.
        /// </summary>
        public static string DefaultDatabasePath => Path.Combine(VersionUtils.GetLocalAppDataFolder(), DatabaseFileName);

        /// <summary>
        /// A context on the database file at path; an empty path is the program's own database.
        /// </summary>
        public static SQLiteDbContext Create(string path)
        {
            // Null and empty both fall back to the default file, so Create("") opens Data
            // Source=<local app data folder>\ADPermissionsReporter.db. Any other path goes into
            // the connection string as given.
            var options = new DbContextOptionsBuilder<SQLiteDbContext>()
                .UseSqlite("Data Source=" + (string.IsNullOrEmpty(path) ? DefaultDatabasePath : path))
                .Options;
            return new SQLiteDbContext(options);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Setting ids are assigned by the code, not by the database, so a new UserSetting
            // needs its Id set before it is saved.
            modelBuilder.Entity<UserSetting>().Property(s => s.Id).ValueGeneratedNever();

            modelBuilder.Entity<Profile>(profile =>
            {
                // A profile on a custom server has no domain name.
                profile.Property(p => p.DomainName).IsRequired(false);
                // One-to-one. The credential row carries ProfileId, so it is the dependent side
                // and goes when its profile is deleted.
                profile.HasOne(p => p.Credential).WithOne(c => c.Profile)
                    .HasForeignKey<ProfileCredential>(c => c.ProfileId).OnDelete(DeleteBehavior.Cascade);
                profile.HasMany(p => p.EntryPoints).WithOne(e => e.Profile)
                    .HasForeignKey(e => e.ProfileId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Report>(report =>
            {
                // Profile has no list of reports, hence WithMany() with no navigation. Deleting a
                // profile still removes its reports and everything below them.
                report.HasOne(r => r.Profile).WithMany().HasForeignKey(r => r.ProfileId).OnDelete(DeleteBehavior.Cascade);
                report.HasMany(r => r.Objects).WithOne().HasForeignKey(o => o.ReportId).OnDelete(DeleteBehavior.Cascade);
                report.HasMany(r => r.Principals).WithOne().HasForeignKey(p => p.ReportId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<ADObject>(adObject =>
            {
                // Self-reference: an object at the top of a report has a null ParentId, and
                // deleting an object removes its whole subtree.
                adObject.HasOne(o => o.Parent).WithMany(o => o.Children).HasForeignKey(o => o.ParentId).OnDelete(DeleteBehavior.Cascade);
                adObject.HasMany(o => o.ACL).WithOne(p => p.Object).HasForeignKey(p => p.ObjectId).OnDelete(DeleteBehavior.Cascade);
            });

            // GroupMember rows point at a principal twice, as the group through GroupId and as the
            // member through PrincipalId. Deleting a principal removes its rows on either side.
            modelBuilder.Entity<ADPrincipal>()
                .HasMany(p => p.GroupMembers).WithOne().HasForeignKey(m => m.GroupId).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<GroupMember>()
                .HasOne(m => m.Principal).WithMany().HasForeignKey(m => m.PrincipalId).OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<Permission>(permission =>
            {
                permission.HasOne(p => p.Principal).WithMany().HasForeignKey(p => p.PrincipalId).OnDelete(DeleteBehavior.Cascade);
                // These three get no columns, so their values exist only in memory and are not
                // kept when a report is saved and reloaded.
                permission.Ignore(p => p.AdditionalPermissions);
                permission.Ignore(p => p.GroupMemberPermissions);
                permission.Ignore(p => p.CombinedPermissionsCount);
            });
        }
    }
}
