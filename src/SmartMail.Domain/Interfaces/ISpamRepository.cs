/*
 * Keeps trusted and blocked sender lists, optionally per account, with lookups telling whether an
 * address is trusted or blocked.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface ISpamRepository
{
    Task<IReadOnlyList<TrustedSender>> GetTrustedSendersAsync(int? accountId, CancellationToken ct = default);
    Task<IReadOnlyList<BlockedSender>> GetBlockedSendersAsync(int? accountId, CancellationToken ct = default);
    /// <summary>
    /// accountId is nullable, so a check can be made without naming an account.
    /// </summary>
    Task<bool> IsTrustedAsync(string address, int? accountId, CancellationToken ct = default);
    Task<bool> IsBlockedAsync(string address, int? accountId, CancellationToken ct = default);
    Task AddTrustedAsync(TrustedSender sender, CancellationToken ct = default);
    Task AddBlockedAsync(BlockedSender sender, CancellationToken ct = default);
    /// <summary>
    /// Removal takes the entry id, not the address.
    /// </summary>
    Task RemoveTrustedAsync(int id, CancellationToken ct = default);
    Task RemoveBlockedAsync(int id, CancellationToken ct = default);
}
