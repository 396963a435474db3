/*
 * Reads and writes Draft rows through the shared MailDbContext, with each write method saving its
 * change at once instead of leaving it pending for the caller. Lookups by thread or by message
 * skip drafts whose status is Sent or Deleted, while the per-account listing filters by status
 * only when one is given. Deletion is soft: the row stays and is flagged.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class DraftRepository : IDraftRepository
{
    private readonly MailDbContext _db;
    public DraftRepository(MailDbContext db) => _db = db;

    /// <summary>
    /// Only this lookup eager-loads Versions; the other queries here return drafts without them.
    /// </summary>
    public async Task<Draft?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _db.Drafts.Include(x => x.Versions).FirstOrDefaultAsync(x => x.Id == id, ct);

    /// <summary>
    /// Excludes Sent and Deleted drafts; if several remain for the thread, which one is
    /// returned is not ordered.
    /// </summary>
    public async Task<Draft?> GetActiveForThreadAsync(int threadId, CancellationToken ct = default)
        => await _db.Drafts.FirstOrDefaultAsync(x => x.ThreadId == threadId
            && x.Status != DraftStatus.Deleted && x.Status != DraftStatus.Sent, ct);

    /// <summary>
    /// Uses the same Sent/Deleted filter as the thread lookup but is keyed on OriginalMessageId;
    /// with several matches, which one comes back is not ordered.
    /// </summary>
    public async Task<Draft?> GetActiveForMessageAsync(int messageId, CancellationToken ct = default)
        => await _db.Drafts.FirstOrDefaultAsync(x => x.OriginalMessageId == messageId
            && x.Status != DraftStatus.Deleted && x.Status != DraftStatus.Sent, ct);

    public async Task<IReadOnlyList<Draft>> GetByAccountAsync(int accountId, DraftStatus? status = null, CancellationToken ct = default)
    {
        var q = _db.Drafts.Where(x => x.AccountId == accountId);
        // A null status returns every draft of the account, Sent and Deleted included, newest
        // CreatedAt first.
        if (status.HasValue) q = q.Where(x => x.Status == status.Value);
        return await q.OrderByDescending(x => x.CreatedAt).ToListAsync(ct);
    }

    public async Task<int> CountReadyAsync(int accountId, CancellationToken ct = default)
        => await _db.Drafts.CountAsync(x => x.AccountId == accountId && x.Status == DraftStatus.Ready, ct);

    public async Task AddAsync(Draft draft, CancellationToken ct = default)
    {
        _db.Drafts.Add(draft);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Draft draft, CancellationToken ct = default)
    {
        // UpdatedAt is set before Update so the new time is written by the same SaveChanges call.
        draft.UpdatedAt = DateTime.UtcNow;
        _db.Drafts.Update(draft);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SoftDeleteAsync(int id, CancellationToken ct = default)
    {
        var draft = await _db.Drafts.FindAsync(new object[] { id }, ct);
        // An unknown id returns without saving anything; otherwise the flag, the time and the
        // Deleted status are saved together.
        if (draft == null) return;
        draft.IsDeleted = true;
        draft.DeletedAt = DateTime.UtcNow;
        draft.Status = DraftStatus.Deleted;
        await _db.SaveChangesAsync(ct);
    }
}
