/*
 * Maps the domain entities onto the shared SQLite database and sets the rules EF cannot infer by
 * itself: the account query filter, indexes for the common lookups, one-to-one AI results,
 * set-null deletes for threads and drafts, and a storage type for the AI cost.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;

namespace SmartMail.Persistence;

/// <summary>
/// The one SQLite database that the desktop and the MCP server share. Only soft-deleted accounts
/// are hidden by a query filter; MailRepository leaves out soft-deleted messages itself.
/// </summary>
public class MailDbContext(DbContextOptions<MailDbContext> options) : DbContext(options)
{
    public DbSet<MailAccount> MailAccounts { get; set; }
    public DbSet<MailFolder> MailFolders { get; set; }
    public DbSet<MailThread> MailThreads { get; set; }
    public DbSet<MailMessage> MailMessages { get; set; }
    public DbSet<MailAddress> MailAddresses { get; set; }
    public DbSet<MessageRecipient> MessageRecipients { get; set; }
    public DbSet<MessageAttachment> MessageAttachments { get; set; }
    public DbSet<Draft> Drafts { get; set; }
    public DbSet<DraftVersion> DraftVersions { get; set; }
    public DbSet<DraftCorrection> DraftCorrections { get; set; }
    public DbSet<AiJob> AiJobs { get; set; }
    public DbSet<AiClassification> AiClassifications { get; set; }
    public DbSet<AiSummary> AiSummaries { get; set; }
    public DbSet<AiRequest> AiRequests { get; set; }
    public DbSet<ApplicationSetting> ApplicationSettings { get; set; }
    public DbSet<AuditLogEntry> AuditLog { get; set; }
    public DbSet<TrustedSender> TrustedSenders { get; set; }
    public DbSet<BlockedSender> BlockedSenders { get; set; }
    public DbSet<MailRule> MailRules { get; set; }
    public DbSet<Notification> Notifications { get; set; }
    public DbSet<StyleProfileFile> StyleProfileFiles { get; set; }
    public DbSet<StyleProfileVersion> StyleProfileVersions { get; set; }
    public DbSet<BatchOperation> BatchOperations { get; set; }
    public DbSet<BatchOperationItem> BatchOperationItems { get; set; }
    public DbSet<PermissionRequest> PermissionRequests { get; set; }
    public DbSet<SyncState> SyncStates { get; set; }
    public DbSet<UserProfile> UserProfiles { get; set; }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Every query on MailAccounts skips soft-deleted accounts; reaching them needs
        // IgnoreQueryFilters.
        b.Entity<MailAccount>().HasQueryFilter(a => !a.IsDeleted);
        // Pins the table name, so renaming the DbSet property does not rename the table.
        b.Entity<AuditLogEntry>().ToTable("AuditLog");
        // Unique, so saving a second row with an existing Key fails: there is one stored value per
        // setting.
        b.Entity<ApplicationSetting>().HasIndex(s => s.Key).IsUnique();
        // Serves finding a folder by account and full IMAP path.
        b.Entity<MailFolder>().HasIndex(f => new { f.AccountId, f.Name });
        // Matches the three-part lookup that GetByImapUidAsync and ExistsAsync make during sync.
        b.Entity<MailMessage>().HasIndex(m => new { m.FolderId, m.ImapUid, m.UidValidity });
        // Serves looking up a MailAddress row by its address text.
        b.Entity<MailAddress>().HasIndex(a => a.Address);
        // Matches DequeueAsync, which filters on Status and orders by ScheduledAt.
        b.Entity<AiJob>().HasIndex(j => new { j.Status, j.ScheduledAt });

        // Deleting a thread sets its messages' ThreadId to null instead of deleting the messages.
        b.Entity<MailMessage>().HasOne(m => m.Thread).WithMany(t => t.Messages)
            .HasForeignKey(m => m.ThreadId).OnDelete(DeleteBehavior.SetNull);
        // Each message has at most one classification, keyed by AiClassification.MessageId.
        b.Entity<MailMessage>().HasOne(m => m.Classification).WithOne(c => c.Message)
            .HasForeignKey<AiClassification>(c => c.MessageId);
        b.Entity<MailMessage>().HasOne(m => m.Summary).WithOne(s => s.Message)
            .HasForeignKey<AiSummary>(s => s.MessageId);
        // Deleting the original message keeps its drafts, with OriginalMessageId set to null.
        b.Entity<Draft>().HasOne(d => d.OriginalMessage).WithMany(m => m.Drafts)
            .HasForeignKey(d => d.OriginalMessageId).OnDelete(DeleteBehavior.SetNull);
        // MailThread has no collection of drafts; deleting the thread keeps each draft and sets
        // its ThreadId to null.
        b.Entity<Draft>().HasOne(d => d.Thread).WithMany()
            .HasForeignKey(d => d.ThreadId).OnDelete(DeleteBehavior.SetNull);

        // SQLite cannot sum decimals, so the cost is stored as a REAL and the monthly totals are
        // summed in the database.
        b.Entity<AiRequest>().Property(r => r.EstimatedCostCents).HasConversion<double?>();
    }
}
