// src/SmartMail.Application/Interfaces/IImapService.cs
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Interfaces;

/// <summary>
/// IMAP synchronization service for reading mail.
/// </summary>
public interface IImapService
{
    Task<IReadOnlyList<FolderInfo>> GetFoldersAsync(MailAccount account, CancellationToken ct = default);
    Task<SyncResult> SyncFolderAsync(MailAccount account, MailFolder folder, SyncOptions options, CancellationToken ct = default);
    Task<bool> MoveMessageAsync(MailAccount account, MailMessage message, MailFolder destination, CancellationToken ct = default);
    /// <summary>
    /// Addresses the message by UID within the given folder, since IMAP UIDs are only unique per
    /// folder.
    /// </summary>
    Task<bool> SetFlagsAsync(MailAccount account, MailFolder folder, long uid, bool isRead, CancellationToken ct = default);
    /// <summary>
    /// Returns the UID the server assigned to the new draft, or null when no UID is available.
    /// </summary>
    Task<long?> AppendDraftAsync(MailAccount account, MailFolder draftsFolder, byte[] mimeData, CancellationToken ct = default);
    Task<bool> DeleteDraftAsync(MailAccount account, MailFolder draftsFolder, long uid, CancellationToken ct = default);

    /// <summary>
    /// Builds the MIME message from these parts itself, unlike AppendDraftAsync, which takes
    /// ready-made MIME bytes.
    /// </summary>
    Task<long?> AppendDraftMessageAsync(
        MailAccount account, MailFolder draftsFolder, string fromDisplayName, string fromAddress,
        string subject, IReadOnlyList<string> to, IReadOnlyList<string> cc,
        string bodyText, string? bodyHtml, CancellationToken ct = default);

    /// <summary>
    /// Fetches messages newer than sinceUid, returning at most limit of them, so callers can page
    /// through a folder incrementally.
    /// </summary>
    Task<IReadOnlyList<IncomingMessage>> FetchNewMessagesAsync(
        MailAccount account, MailFolder folder, long sinceUid, int limit, CancellationToken ct = default);

    Task<bool> TestConnectionAsync(MailAccount account, CancellationToken ct = default);
}

/// <summary>
/// One folder as the server lists it; Path is the full name that later calls open it by.
/// </summary>
public record FolderInfo(
    string Path,
    string DisplayName,
    Domain.FolderType FolderType,
    long UidValidity,
    bool IsSubscribed,
    int MessageCount,
    int UnreadCount);

/// <summary>
/// Limit caps how many of the newest UIDs one folder sync inspects.
/// </summary>
public record SyncOptions(int Limit = 50);

public record SyncResult(
    int NewMessages,
    int UpdatedMessages,
    int DeletedMessages,
    long HighestUid,
    long? HighestModSeq,
    string Status);

/// <summary>
/// A fetched message before it is stored; Uid is only unique together with UidValidity.
/// </summary>
public record IncomingMessage(
    long Uid,
    long UidValidity,
    string? MessageId,
    string? InReplyTo,
    string? References,
    string? Subject,
    string? SenderAddress,
    string? SenderDisplayName,
    DateTime? DateSent,
    string? BodyText,
    string? BodyHtml,
    bool IsRead,
    bool IsFlagged,
    long SizeBytes,
    bool HasAttachments,
    IReadOnlyList<IncomingRecipient> Recipients,
    IReadOnlyList<IncomingAttachment> Attachments);

public record IncomingRecipient(string Address, string? DisplayName, Domain.RecipientType Type);

/// <summary>
/// LocalPath is where the fetched content was saved, under the application's data folder.
/// </summary>
public record IncomingAttachment(
    string FileName,
    string ContentType,
    long SizeBytes,
    string? ContentId,
    bool IsInline,
    string? LocalPath = null);
