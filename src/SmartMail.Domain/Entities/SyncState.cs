namespace SmartMail.Domain.Entities;

/// <summary>
/// How far the sync of one folder has come.
/// </summary>
public class SyncState
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int FolderId { get; set; }
    public long LastSeenUid { get; set; }
    public long? HighestModSeq { get; set; }
    public SyncStatus Status { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastSyncAt { get; set; }

    public MailAccount? Account { get; set; }
    public MailFolder? Folder { get; set; }
}
