/*
 * Loads and saves MailAccount rows through MailDbContext, with each write saving immediately.
 * Accounts are listed by SortOrder, fetched singly with their Folders, and deleted softly by
 * setting IsDeleted and DeletedAt.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class MailAccountRepository : IMailAccountRepository
{
    private readonly MailDbContext _db;
    public MailAccountRepository(MailDbContext db) => _db = db;

    public async Task<IReadOnlyList<MailAccount>> GetAllActiveAsync(CancellationToken ct = default)
        => await _db.MailAccounts.OrderBy(x => x.SortOrder).ToListAsync(ct);

    /// <summary>
    /// Folders are eager-loaded only here; the list from GetAllActiveAsync comes without them.
    /// </summary>
    public async Task<MailAccount?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _db.MailAccounts.Include(x => x.Folders).FirstOrDefaultAsync(x => x.Id == id, ct);

    public async Task AddAsync(MailAccount account, CancellationToken ct = default)
    {
        _db.MailAccounts.Add(account);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(MailAccount account, CancellationToken ct = default)
    {
        // UpdatedAt is set before Update so both are written by the one SaveChanges call.
        account.UpdatedAt = DateTime.UtcNow;
        _db.MailAccounts.Update(account);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SoftDeleteAsync(int id, CancellationToken ct = default)
    {
        // FindAsync checks tracked entities before querying; an unknown id returns without saving.
        var account = await _db.MailAccounts.FindAsync(new object[] { id }, ct);
        if (account == null) return;
        account.IsDeleted = true;
        account.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
