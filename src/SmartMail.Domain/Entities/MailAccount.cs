namespace SmartMail.Domain.Entities;

/// <summary>
/// One mailbox. Passwords are never stored here: they live in the secret store under the
/// account's id. The folder paths are filled by the sync from the folders' types.
/// </summary>
public class MailAccount
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;

    public string ImapHost { get; set; } = string.Empty;
    public int ImapPort { get; set; } = 993;
    public bool ImapUseSsl { get; set; } = true;
    public string ImapUsername { get; set; } = string.Empty;

    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public SmtpSecurity SmtpSecurity { get; set; } = SmtpSecurity.StartTls;
    public string SmtpUsername { get; set; } = string.Empty;

    public string? DefaultSignature { get; set; }
    /// <summary>
    /// Null falls back to the application's "PreferredAiProvider" setting.
    /// </summary>
    public string? ActiveAiProvider { get; set; }
    public string? ActiveAiModel { get; set; }
    public string? DraftAiModel { get; set; }

    public string? HandledFolderPath { get; set; }
    public string? SpamFolderPath { get; set; }
    public string? DraftsFolderPath { get; set; }
    public string? SentFolderPath { get; set; }
    public string? TrashFolderPath { get; set; }

    /// <summary>
    /// The most messages one folder sync fetches; the rest follow on later runs.
    /// </summary>
    public int SyncLimit { get; set; } = 200;
    public int SortOrder { get; set; }

    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<MailFolder> Folders { get; set; } = new List<MailFolder>();
}
