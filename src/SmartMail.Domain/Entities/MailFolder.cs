namespace SmartMail.Domain.Entities;

/// <summary>
/// A server folder. Name holds the full IMAP path, DisplayName the last part of it.
/// </summary>
public class MailFolder
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public FolderType FolderType { get; set; } = FolderType.Custom;
    public long UidValidity { get; set; }
    /// <summary>
    /// The highest UID stored so far; the next sync asks only for what lies above it.
    /// </summary>
    public long LastSeenUid { get; set; }
    public int MessageCount { get; set; }
    public int UnreadCount { get; set; }
    public bool IsSubscribed { get; set; } = true;
    public bool IsSyncEnabled { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
    public ICollection<MailMessage> Messages { get; set; } = new List<MailMessage>();
}
