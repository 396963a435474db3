/*
 * Stores an account's mail folders, found by id, by path within an account, or all together.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IMailFolderRepository
{
    Task<MailFolder> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Nullable result, unlike GetByIdAsync, so a missing path can be reported without an
    /// exception.
    /// </summary>
    Task<MailFolder?> GetByPathAsync(int accountId, string path, CancellationToken ct = default);
    Task<IReadOnlyList<MailFolder>> GetByAccountAsync(int accountId, CancellationToken ct = default);
    Task AddAsync(MailFolder folder, CancellationToken ct = default);
    Task UpdateAsync(MailFolder folder, CancellationToken ct = default);
    /// <summary>
    /// Folders use DeleteAsync, not the soft delete used for accounts and messages.
    /// </summary>
    Task DeleteAsync(int id, CancellationToken ct = default);
}
