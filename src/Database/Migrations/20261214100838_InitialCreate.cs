/*
 * Creates the SQLite schema for saved profiles, user settings and report results, and Down removes
 * it. A profile owns its audit entry points, at most one credentials row and its reports. A report
 * owns its directory objects, which form a tree through ParentId, and its principals. Permissions
 * link an object to a principal, and group members link two principals. Every foreign key
 * cascades, so deleting a profile removes its reports and, through them, every object, principal,
 * membership and permission beneath. Tables are created parents first and dropped children first,
 * as the foreign keys require.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ADPermissionsReporter.Database.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Booleans are stored as INTEGER 0 or 1. The Autoincrement annotation makes SQLite
            // never reuse the Id of a deleted row. CustomLdapFilter is the only non-null text
            // column here, so a profile cannot be saved with a null filter. CustomPort is held as
            // text, not as a number.
            migrationBuilder.CreateTable(
                name: "Profiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    DomainName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomServer = table.Column<string>(type: "TEXT", nullable: true),
                    CustomPort = table.Column<string>(type: "TEXT", nullable: true),
                    UseCredentials = table.Column<bool>(type: "INTEGER", nullable: false),
                    CredentialsKey = table.Column<string>(type: "TEXT", nullable: true),
                    CustomLdapFilter = table.Column<string>(type: "TEXT", nullable: false),
                    GroupSimilarPermissions = table.Column<bool>(type: "INTEGER", nullable: false),
                    ScanTarget = table.Column<int>(type: "INTEGER", nullable: false),
                    ScanDepth = table.Column<int>(type: "INTEGER", nullable: false),
                    ScanEntireDomain = table.Column<bool>(type: "INTEGER", nullable: false),
                    GetDisplayNames = table.Column<bool>(type: "INTEGER", nullable: false),
                    GetPrimaryMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    GetNestedMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    GetDirectMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    GetAccountIsDisabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Profiles", x => x.Id);
                });

            // Unlike the other tables' keys, Id carries no autoincrement annotation, so each
            // setting row is written with an Id chosen by the program.
            migrationBuilder.CreateTable(
                name: "UserSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSettings", x => x.Id);
                });

            // Added is a DateTime stored as TEXT, as are all the DateTime columns in this schema.
            migrationBuilder.CreateTable(
                name: "AuditEntryPoints",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    ObjectPath = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Added = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEntryPoints", x => x.Id);
                    // Entry points are deleted together with their profile.
                    table.ForeignKey(
                        name: "FK_AuditEntryPoints_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ProfileId is both the primary key and the foreign key, so a profile has at most one
            // credentials row, and that row is deleted with the profile. EncryptedData cannot be
            // null.
            migrationBuilder.CreateTable(
                name: "ProfileCredentials",
                columns: table => new
                {
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    EncryptedData = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProfileCredentials", x => x.ProfileId);
                    table.ForeignKey(
                        name: "FK_ProfileCredentials_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each report row is tied to the profile it was run with.
            migrationBuilder.CreateTable(
                name: "Reports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportCreatedDT = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reports", x => x.Id);
                    // Deleting a profile removes its reports, and that in turn removes the objects
                    // and principals that point at them.
                    table.ForeignKey(
                        name: "FK_Reports_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The scanned object tree of one report. ParentId is null for a tree's root and
            // otherwise holds the Id of the parent row in this same table.
            migrationBuilder.CreateTable(
                name: "ADObjects",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentId = table.Column<int>(type: "INTEGER", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    DistinguishedName = table.Column<string>(type: "TEXT", nullable: true),
                    ObjectClass = table.Column<string>(type: "TEXT", nullable: true),
                    ObjectType = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ShowInAdvancedViewOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    InheritsPermissions = table.Column<bool>(type: "INTEGER", nullable: false),
                    OwnerDomainAndUsername = table.Column<string>(type: "TEXT", nullable: true),
                    OwnerSID = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ADObjects", x => x.Id);
                    // This self-referencing cascade deletes an object's children, and through them
                    // its whole subtree and those objects' permissions.
                    table.ForeignKey(
                        name: "FK_ADObjects_ADObjects_ParentId",
                        column: x => x.ParentId,
                        principalTable: "ADObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Objects are also removed with their report, so a row inside a subtree is
                    // reached both by this path and by its parent's.
                    table.ForeignKey(
                        name: "FK_ADObjects_Reports_ReportId",
                        column: x => x.ReportId,
                        principalTable: "Reports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Principals are stored per report, so a SID named in two reports has a row in each.
            // Disabled and NameCannotBeResolved are required 0/1 flags.
            migrationBuilder.CreateTable(
                name: "Principals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    SidString = table.Column<string>(type: "TEXT", nullable: false),
                    PrincipalName = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    NetBiosDomain = table.Column<string>(type: "TEXT", nullable: true),
                    DnsDomain = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Disabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    NameCannotBeResolved = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Principals", x => x.Id);
                    // Principals go with their report, and their memberships and permissions then
                    // cascade from them.
                    table.ForeignKey(
                        name: "FK_Principals_Reports_ReportId",
                        column: x => x.ReportId,
                        principalTable: "Reports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row links a group principal (GroupId) to a member principal (PrincipalId), both
            // in Principals. ParentGroupName is plain text, not a foreign key; for a nested member
            // the mock data stores the intermediate group's DomainAndUsername there.
            migrationBuilder.CreateTable(
                name: "GroupMembers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    PrincipalId = table.Column<int>(type: "INTEGER", nullable: false),
                    MembershipType = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentGroupName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupMembers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GroupMembers_Principals_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Principals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting either the group or the member removes the membership row.
                    table.ForeignKey(
                        name: "FK_GroupMembers_Principals_PrincipalId",
                        column: x => x.PrincipalId,
                        principalTable: "Principals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One access entry of an object for a principal. ReportId is a plain integer with no
            // foreign key or index, so it is not checked against Reports. Rows leave only through
            // the object and principal cascades. The Target and ChildClassInheriting columns are
            // nullable and stay null for an entry with no schema target, as the mock's Ace leaves
            // them. Their GUIDs are kept as text, while ObjectType is a Guid stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ObjectId = table.Column<int>(type: "INTEGER", nullable: false),
                    PrincipalId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccessType = table.Column<int>(type: "INTEGER", nullable: false),
                    AccessRights = table.Column<int>(type: "INTEGER", nullable: false),
                    IsInherited = table.Column<bool>(type: "INTEGER", nullable: false),
                    Modified = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AceType = table.Column<int>(type: "INTEGER", nullable: false),
                    ObjectType = table.Column<Guid>(type: "TEXT", nullable: true),
                    RawPermissionsInt = table.Column<int>(type: "INTEGER", nullable: false),
                    AllowOrDeny = table.Column<bool>(type: "INTEGER", nullable: false),
                    ApplyToDirectChildrenOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    ApplyTo = table.Column<int>(type: "INTEGER", nullable: false),
                    IsGroupMember = table.Column<bool>(type: "INTEGER", nullable: false),
                    ChildClassInheritingType = table.Column<int>(type: "INTEGER", nullable: true),
                    ChildClassInheritingDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    ChildClassInheritingGUID = table.Column<string>(type: "TEXT", nullable: true),
                    TargetType = table.Column<int>(type: "INTEGER", nullable: true),
                    TargetDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    TargetGUID = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Permissions_ADObjects_ObjectId",
                        column: x => x.ObjectId,
                        principalTable: "ADObjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a principal also removes its entries, so removing a group principal
                    // drops both its memberships and its permissions.
                    table.ForeignKey(
                        name: "FK_Permissions_Principals_PrincipalId",
                        column: x => x.PrincipalId,
                        principalTable: "Principals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // There is one index per foreign key column. SQLite does not create these on its own,
            // and each cascade looks up child rows by these columns when a parent is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ADObjects_ParentId",
                table: "ADObjects",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_ADObjects_ReportId",
                table: "ADObjects",
                column: "ReportId");

            migrationBuilder.CreateIndex(
                name: "IX_AuditEntryPoints_ProfileId",
                table: "AuditEntryPoints",
                column: "ProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupMembers_GroupId",
                table: "GroupMembers",
                column: "GroupId");

            // GroupMembers is indexed on both sides, for lookups by group and by member.
            migrationBuilder.CreateIndex(
                name: "IX_GroupMembers_PrincipalId",
                table: "GroupMembers",
                column: "PrincipalId");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_ObjectId",
                table: "Permissions",
                column: "ObjectId");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_PrincipalId",
                table: "Permissions",
                column: "PrincipalId");

            migrationBuilder.CreateIndex(
                name: "IX_Principals_ReportId",
                table: "Principals",
                column: "ReportId");

            migrationBuilder.CreateIndex(
                name: "IX_Reports_ProfileId",
                table: "Reports",
                column: "ProfileId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The leaf tables go first: AuditEntryPoints, GroupMembers, Permissions and
            // ProfileCredentials are referenced by no other table, so dropping them breaks no
            // foreign key.
            migrationBuilder.DropTable(
                name: "AuditEntryPoints");

            migrationBuilder.DropTable(
                name: "GroupMembers");

            migrationBuilder.DropTable(
                name: "Permissions");

            migrationBuilder.DropTable(
                name: "ProfileCredentials");

            // UserSettings has no foreign keys in either direction.
            migrationBuilder.DropTable(
                name: "UserSettings");

            // ADObjects and Principals are dropped after the tables that point at them, then
            // Reports and finally Profiles, so every table is dropped before the table it refers
            // to.
            migrationBuilder.DropTable(
                name: "ADObjects");

            migrationBuilder.DropTable(
                name: "Principals");

            migrationBuilder.DropTable(
                name: "Reports");

            migrationBuilder.DropTable(
                name: "Profiles");
        }
    }
}
