/*
 * Stores mail rules, whose order can be rewritten as a whole.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IMailRuleRepository
{
    Task<IReadOnlyList<MailRule>> GetAllAsync(CancellationToken ct = default);
    Task<MailRule> GetByIdAsync(int id, CancellationToken ct = default);
    Task AddAsync(MailRule rule, CancellationToken ct = default);
    Task UpdateAsync(MailRule rule, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// orderedIds gives rule ids in the desired new order.
    /// </summary>
    Task ReorderAsync(IReadOnlyList<int> orderedIds, CancellationToken ct = default);
}
