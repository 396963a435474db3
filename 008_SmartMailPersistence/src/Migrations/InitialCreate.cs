using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SmartMail.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in dependency order: tables that hold foreign keys go first and the tables
            // they reference come later, so no drop hits a table still referenced by an existing
            // one. Inserting a drop out of this order can make the rollback fail where foreign
            // keys are enforced.
            migrationBuilder.DropTable(
                name: "AiClassifications");

            migrationBuilder.DropTable(
                name: "AiJobs");

            migrationBuilder.DropTable(
                name: "AiRequests");

            migrationBuilder.DropTable(
                name: "AiSummaries");

            migrationBuilder.DropTable(
                name: "ApplicationSettings");

            migrationBuilder.DropTable(
                name: "AuditLog");

            migrationBuilder.DropTable(
                name: "BatchOperationItems");

            migrationBuilder.DropTable(
                name: "BlockedSenders");

            migrationBuilder.DropTable(
                name: "DraftCorrections");

            migrationBuilder.DropTable(
                name: "DraftVersions");

            migrationBuilder.DropTable(
                name: "MailRules");

            migrationBuilder.DropTable(
                name: "MessageAttachments");

            migrationBuilder.DropTable(
                name: "MessageRecipients");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "PermissionRequests");

            migrationBuilder.DropTable(
                name: "StyleProfileVersions");

            migrationBuilder.DropTable(
                name: "SyncStates");

            migrationBuilder.DropTable(
                name: "TrustedSenders");

            migrationBuilder.DropTable(
                name: "UserProfiles");

            // From here on, each table is referenced only by tables already dropped above, so
            // these drops depend on that first group having run.
            migrationBuilder.DropTable(
                name: "BatchOperations");

            migrationBuilder.DropTable(
                name: "Drafts");

            migrationBuilder.DropTable(
                name: "MailAddresses");

            migrationBuilder.DropTable(
                name: "StyleProfileFiles");

            migrationBuilder.DropTable(
                name: "MailMessages");

            migrationBuilder.DropTable(
                name: "MailFolders");

            migrationBuilder.DropTable(
                name: "MailThreads");

            // MailAccounts is dropped last, so every table that references it must be dropped
            // before this point.
            migrationBuilder.DropTable(
                name: "MailAccounts");
        }
    }
}
