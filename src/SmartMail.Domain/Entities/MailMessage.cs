/*
 * A stored message with its server identity, headers, flags and bodies, plus navigations to its
 * folder, thread, recipients, attachments, drafts and its one-to-one AI classification and
 * summary.
 */
namespace SmartMail.Domain.Entities;

/// <summary>
/// A stored message. ImapUid identifies it on the server only together with FolderId and
/// UidValidity.
/// </summary>
public class MailMessage
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int FolderId { get; set; }
    /// <summary>
    /// Null until the message is placed in a thread; deleting the thread sets this back to null and
    /// keeps the message.
    /// </summary>
    public int? ThreadId { get; set; }
    public long ImapUid { get; set; }
    public long UidValidity { get; set; }
    /// <summary>
    /// The Message-ID header, not the database id.
    /// </summary>
    public string? MessageId { get; set; }
    public string? InReplyTo { get; set; }
    public string? References { get; set; }
    public string? Subject { get; set; }
    public string? SenderAddress { get; set; }
    public string? SenderDisplayName { get; set; }
    /// <summary>
    /// Folder listings sort by DateSent, then DateReceived, then CreatedAt, so a message with
    /// neither date sorts by when it was stored.
    /// </summary>
    public DateTime? DateSent { get; set; }
    public DateTime? DateReceived { get; set; }
    public bool IsRead { get; set; }
    public bool IsFlagged { get; set; }
    public bool HasAttachments { get; set; }
    public string? BodyText { get; set; }
    public string? BodyHtml { get; set; }
    public long RawSize { get; set; }
    public SyncStatus SyncStatus { get; set; }
    /// <summary>
    /// Set together with DeletedAt by MailRepository.SoftDeleteAsync; the row stays, so the sync's
    /// UID checks still find it.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
    /// <summary>
    /// The null! only quiets the nullable warning; the reference is filled when a query includes
    /// Folder, as GetByIdAsync and GetUnreadByFolderAsync do.
    /// </summary>
    public MailFolder Folder { get; set; } = null!;
    public MailThread? Thread { get; set; }
    public ICollection<MessageRecipient> Recipients { get; set; } = new List<MessageRecipient>();
    public ICollection<MessageAttachment> Attachments { get; set; } = new List<MessageAttachment>();
    public ICollection<Draft> Drafts { get; set; } = new List<Draft>();
    /// <summary>
    /// One-to-one; the key is AiClassification.MessageId, and Summary is keyed the same way by
    /// AiSummary.MessageId.
    /// </summary>
    public AiClassification? Classification { get; set; }
    public AiSummary? Summary { get; set; }
}
