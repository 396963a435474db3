/*
 * Stores and reads messages through one scoped context; each write saves at once. Live filters out
 * soft-deleted rows and is the base of every read except GetByImapUidAsync and ExistsAsync, which
 * query all rows. GetByFolderAsync skips (page − 1) × pageSize rows, treating page 0 or below as
 * page 1: page 3 with a pageSize of 50 skips 100 rows and returns rows 101 to 150.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

/// <summary>
/// Soft-deleted messages are left out of every lookup but the UID checks that sync uses, so a
/// message deleted here is not fetched again.
/// </summary>
public class MailRepository(MailDbContext db) : IMailRepository
{
    /// <summary>
    /// A composable base query; each method adds its own filters on top, so the soft-delete rule is
    /// written once.
    /// </summary>
    private IQueryable<MailMessage> Live => db.MailMessages.Where(m => !m.IsDeleted);

    /// <summary>
    /// Loads the whole message graph for one view; a missing or soft-deleted id yields null from
    /// FirstOrDefaultAsync.
    /// </summary>
    public async Task<MailMessage> GetByIdAsync(int id, CancellationToken ct = default)
        => await Live
            .Include(m => m.Folder)
            .Include(m => m.Attachments)
            .Include(m => m.Recipients).ThenInclude(r => r.Address)
            .Include(m => m.Drafts)
            .Include(m => m.Classification)
            .Include(m => m.Summary)
            .FirstOrDefaultAsync(m => m.Id == id, ct);

    /// <summary>
    /// Queries all rows, deleted ones too, on the same three parts as the MailMessage index.
    /// </summary>
    public async Task<MailMessage?> GetByImapUidAsync(int folderId, long uid, long uidValidity, CancellationToken ct = default)
        => await db.MailMessages.FirstOrDefaultAsync(
            m => m.FolderId == folderId && m.ImapUid == uid && m.UidValidity == uidValidity, ct);

    /// <summary>
    /// Newest first; page 1 is the first page.
    /// </summary>
    public async Task<IReadOnlyList<MailMessage>> GetByFolderAsync(int folderId, int page, int pageSize, CancellationToken ct = default)
        => await Live
            .Where(m => m.FolderId == folderId)
            .Include(m => m.Drafts)
            .Include(m => m.Classification)
            .Include(m => m.Summary)
            .OrderByDescending(m => m.DateSent ?? m.DateReceived ?? m.CreatedAt)
            .Skip(Math.Max(page - 1, 0) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

    /// <summary>
    /// Covers every folder of the account, with no paging or order.
    /// </summary>
    public async Task<IReadOnlyList<MailMessage>> GetUnreadAsync(int accountId, CancellationToken ct = default)
        => await Live.Where(m => m.AccountId == accountId && !m.IsRead).ToListAsync(ct);

    /// <summary>
    /// Counts soft-deleted rows too, so the sync skips a UID that was deleted locally instead of
    /// storing it again.
    /// </summary>
    public async Task<bool> ExistsAsync(int folderId, long uid, long uidValidity, CancellationToken ct = default)
        => await db.MailMessages.AnyAsync(
            m => m.FolderId == folderId && m.ImapUid == uid && m.UidValidity == uidValidity, ct);

    /// <summary>
    /// Saves immediately; any other pending changes on this context are saved with it.
    /// </summary>
    public async Task AddAsync(MailMessage message, CancellationToken ct = default)
    {
        db.MailMessages.Add(message);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// One SaveChanges for the whole batch, so the messages are stored together, or none are if the
    /// save fails.
    /// </summary>
    public async Task AddRangeAsync(IEnumerable<MailMessage> messages, CancellationToken ct = default)
    {
        db.MailMessages.AddRange(messages);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update attaches the reachable graph: loaded related entities with keys are marked modified
    /// and those without keys added, so they are written too.
    /// </summary>
    public async Task UpdateAsync(MailMessage message, CancellationToken ct = default)
    {
        // Stamped before Update so the new time is saved with the rest of the changes.
        message.UpdatedAt = DateTime.UtcNow;
        db.MailMessages.Update(message);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Marks instead of removing, so the row stays for ExistsAsync; an unknown id does nothing.
    /// FindAsync ignores IsDeleted, so a second call only restamps DeletedAt.
    /// </summary>
    public async Task SoftDeleteAsync(int id, CancellationToken ct = default)
    {
        var message = await db.MailMessages.FindAsync([id], ct);
        if (message == null) return;
        message.IsDeleted = true;
        message.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    public async Task<int> CountUnreadAsync(int accountId, CancellationToken ct = default)
        => await Live.CountAsync(m => m.AccountId == accountId && !m.IsRead, ct);

    /// <summary>
    /// Folders without unread messages are absent from the dictionary, not mapped to zero: three
    /// unread in folder 5 and none elsewhere gives {5: 3}.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, int>> CountUnreadByFolderAsync(int accountId, CancellationToken ct = default)
        => await Live
            .Where(m => m.AccountId == accountId && !m.IsRead)
            .GroupBy(m => m.FolderId)
            .Select(g => new { FolderId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.FolderId, x => x.Count, ct);

    /// <summary>
    /// Includes Folder so callers can read the folder without another query.
    /// </summary>
    public async Task<IReadOnlyList<MailMessage>> GetUnreadByFolderAsync(int folderId, CancellationToken ct = default)
        => await Live.Include(m => m.Folder).Where(m => m.FolderId == folderId && !m.IsRead).ToListAsync(ct);
}
