namespace SmartMail.Domain.Entities;

/// <summary>
/// A reply or new message being written, by the user or by the AI. The address lists are JSON
/// arrays of strings. ImapUid is set once a copy stands in the server's Drafts folder.
/// </summary>
public class Draft
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int? OriginalMessageId { get; set; }
    public int? ThreadId { get; set; }
    public string? Subject { get; set; }
    public string ToAddressesJson { get; set; } = "[]";
    public string CcAddressesJson { get; set; } = "[]";
    public string BccAddressesJson { get; set; } = "[]";
    public string BodyText { get; set; } = string.Empty;
    public string? BodyHtml { get; set; }
    public DraftStatus Status { get; set; }
    public string? AiProvider { get; set; }
    public string? AiModel { get; set; }
    public double? ConfidenceScore { get; set; }
    public string? AiNotes { get; set; }
    public long? ImapUid { get; set; }
    public long? ImapUidValidity { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
    public MailMessage? OriginalMessage { get; set; }
    public MailThread? Thread { get; set; }
    public ICollection<DraftVersion> Versions { get; set; } = new List<DraftVersion>();
}
