/*
 * Persists drafts and finds them by id, by thread or message, or by account with an optional
 * status filter.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IDraftRepository
{
    /// <summary>
    /// Returns a non-nullable Draft, unlike the thread and message lookups, which may yield null.
    /// </summary>
    Task<Draft> GetByIdAsync(int id, CancellationToken ct = default);
    Task<Draft?> GetActiveForThreadAsync(int threadId, CancellationToken ct = default);
    Task<Draft?> GetActiveForMessageAsync(int messageId, CancellationToken ct = default);
    /// <summary>
    /// A null status leaves the status filter unset.
    /// </summary>
    Task<IReadOnlyList<Draft>> GetByAccountAsync(int accountId, DraftStatus? status = null, CancellationToken ct = default);
    Task<int> CountReadyAsync(int accountId, CancellationToken ct = default);
    Task AddAsync(Draft draft, CancellationToken ct = default);
    Task UpdateAsync(Draft draft, CancellationToken ct = default);
    Task SoftDeleteAsync(int id, CancellationToken ct = default);
}
