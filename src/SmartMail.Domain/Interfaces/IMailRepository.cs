/*
 * Stores synced mail messages and answers lookups by id, by IMAP position and by folder page, plus
 * unread lists and counts.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IMailRepository
{
    Task<MailMessage> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// A message is located by folder, UID and UIDVALIDITY together, because in IMAP a UID only
    /// identifies a message while the mailbox's UIDVALIDITY is unchanged.
    /// </summary>
    Task<MailMessage?> GetByImapUidAsync(int folderId, long uid, long uidValidity, CancellationToken ct = default);
    Task<IReadOnlyList<MailMessage>> GetByFolderAsync(int folderId, int page, int pageSize, CancellationToken ct = default);
    Task<IReadOnlyList<MailMessage>> GetUnreadAsync(int accountId, CancellationToken ct = default);
    Task<bool> ExistsAsync(int folderId, long uid, long uidValidity, CancellationToken ct = default);
    Task AddAsync(MailMessage message, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<MailMessage> messages, CancellationToken ct = default);
    Task UpdateAsync(MailMessage message, CancellationToken ct = default);
    Task SoftDeleteAsync(int id, CancellationToken ct = default);
    Task<int> CountUnreadAsync(int accountId, CancellationToken ct = default);
    /// <summary>
    /// Maps each folder id of the account to its unread message count.
    /// </summary>
    Task<IReadOnlyDictionary<int, int>> CountUnreadByFolderAsync(int accountId, CancellationToken ct = default);
    Task<IReadOnlyList<MailMessage>> GetUnreadByFolderAsync(int folderId, CancellationToken ct = default);
}
