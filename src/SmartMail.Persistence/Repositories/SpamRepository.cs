/*
 * Keeps trusted and blocked sender lists, where a row with no account id applies to every account.
 * An entry matches either an exact address or, if flagged as a domain, the domain part of an
 * address. Adds skip duplicates, removes ignore unknown ids, and each change is saved immediately.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class SpamRepository(MailDbContext db) : ISpamRepository
{
    /// <summary>
    /// A null account id returns every entry from all accounts; otherwise only global entries plus
    /// that account's own.
    /// </summary>
    public async Task<IReadOnlyList<TrustedSender>> GetTrustedSendersAsync(
        int? accountId, CancellationToken ct = default)
        => await db.TrustedSenders
            .Where(s => accountId == null || s.AccountId == null || s.AccountId == accountId)
            .OrderBy(s => s.Value).ToListAsync(ct);

    public async Task<IReadOnlyList<BlockedSender>> GetBlockedSendersAsync(
        int? accountId, CancellationToken ct = default)
        => await db.BlockedSenders
            .Where(s => accountId == null || s.AccountId == null || s.AccountId == accountId)
            .OrderBy(s => s.Value).ToListAsync(ct);

    public async Task<bool> IsTrustedAsync(string address, int? accountId, CancellationToken ct = default)
    {
        var domain = address.Contains('@') ? address.Split('@')[1] : string.Empty;
        // Unlike the list queries, a null account id here matches only global entries, since
        // account-specific rows fail both account conditions.
        return await db.TrustedSenders.AnyAsync(s =>
            (s.AccountId == null || s.AccountId == accountId) &&
            ((!s.IsDomain && s.Value == address) || (s.IsDomain && domain == s.Value)), ct);
    }

    public async Task<bool> IsBlockedAsync(string address, int? accountId, CancellationToken ct = default)
    {
        var domain = address.Contains('@') ? address.Split('@')[1] : string.Empty;
        return await db.BlockedSenders.AnyAsync(s =>
            (s.AccountId == null || s.AccountId == accountId) &&
            ((!s.IsDomain && s.Value == address) || (s.IsDomain && domain == s.Value)), ct);
    }

    public async Task AddTrustedAsync(TrustedSender sender, CancellationToken ct = default)
    {
        // Duplicates are judged by value and account only, so one address can exist once globally
        // and once per account, and an IsDomain difference never creates a second row.
        if (await db.TrustedSenders.AnyAsync(s => s.Value == sender.Value && s.AccountId == sender.AccountId, ct))
            return;
        db.TrustedSenders.Add(sender);
        await db.SaveChangesAsync(ct);
    }

    public async Task AddBlockedAsync(BlockedSender sender, CancellationToken ct = default)
    {
        if (await db.BlockedSenders.AnyAsync(s => s.Value == sender.Value && s.AccountId == sender.AccountId, ct))
            return;
        db.BlockedSenders.Add(sender);
        await db.SaveChangesAsync(ct);
    }

    public async Task RemoveTrustedAsync(int id, CancellationToken ct = default)
    {
        // An id that doesn't exist makes removal a silent no-op rather than an error.
        var s = await db.TrustedSenders.FindAsync([id], ct);
        if (s == null) return;
        db.TrustedSenders.Remove(s);
        await db.SaveChangesAsync(ct);
    }

    public async Task RemoveBlockedAsync(int id, CancellationToken ct = default)
    {
        var s = await db.BlockedSenders.FindAsync([id], ct);
        if (s == null) return;
        db.BlockedSenders.Remove(s);
        await db.SaveChangesAsync(ct);
    }
}
