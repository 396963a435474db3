/*
 * Stores mail accounts; listing returns only active ones, and removal is a soft delete.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IMailAccountRepository
{
    Task<IReadOnlyList<MailAccount>> GetAllActiveAsync(CancellationToken ct = default);
    Task<MailAccount> GetByIdAsync(int id, CancellationToken ct = default);
    Task AddAsync(MailAccount account, CancellationToken ct = default);
    Task UpdateAsync(MailAccount account, CancellationToken ct = default);
    Task SoftDeleteAsync(int id, CancellationToken ct = default);
}
