/*
 * Loads and saves MailFolder rows for an account through MailDbContext, with each write saving at
 * once. Unlike the account and draft repositories, deletion here removes the row instead of
 * flagging it, and updates stamp UpdatedAt before saving.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class MailFolderRepository : IMailFolderRepository
{
    private readonly MailDbContext _db;
    public MailFolderRepository(MailDbContext db) => _db = db;

    public async Task<MailFolder?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _db.MailFolders.FindAsync(new object[] { id }, ct);

    /// <summary>
    /// Matches the given path against the folder's Name within one account, returning null when
    /// none is found.
    /// </summary>
    public async Task<MailFolder?> GetByPathAsync(int accountId, string path, CancellationToken ct = default)
        => await _db.MailFolders.FirstOrDefaultAsync(x => x.AccountId == accountId && x.Name == path, ct);

    /// <summary>
    /// Ordered by SortOrder; an account without folders yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MailFolder>> GetByAccountAsync(int accountId, CancellationToken ct = default)
        => await _db.MailFolders.Where(x => x.AccountId == accountId).OrderBy(x => x.SortOrder).ToListAsync(ct);

    public async Task AddAsync(MailFolder folder, CancellationToken ct = default)
    {
        _db.MailFolders.Add(folder);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(MailFolder folder, CancellationToken ct = default)
    {
        folder.UpdatedAt = DateTime.UtcNow;
        _db.MailFolders.Update(folder);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // A missing id is a no-op; otherwise Remove deletes the row when SaveChanges runs.
        var folder = await _db.MailFolders.FindAsync(new object[] { id }, ct);
        if (folder == null) return;
        _db.MailFolders.Remove(folder);
        await _db.SaveChangesAsync(ct);
    }
}
