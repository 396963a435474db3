/*
 * Stores and loads mail rules through the shared database context. Every write method saves at
 * once, so callers need no separate save step. ReorderAsync turns an ordered list of ids into
 * Priority values by position, and GetAllAsync reads the rules back in that order.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class MailRuleRepository(MailDbContext db) : IMailRuleRepository
{
    /// <summary>
    /// In the order MailRuleEngine applies them: lowest Priority first.
    /// </summary>
    public async Task<IReadOnlyList<MailRule>> GetAllAsync(CancellationToken ct = default)
        => await db.MailRules.OrderBy(r => r.Priority).ThenBy(r => r.Id).ToListAsync(ct);

    public async Task<MailRule> GetByIdAsync(int id, CancellationToken ct = default)
        => await db.MailRules.FindAsync([id], ct);

    public async Task AddAsync(MailRule rule, CancellationToken ct = default)
    {
        db.MailRules.Add(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(MailRule rule, CancellationToken ct = default)
    {
        // The change time is set in UTC before Update marks the whole entity as modified, so the
        // timestamp is written in the same save.
        rule.UpdatedAt = DateTime.UtcNow;
        db.MailRules.Update(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var rule = await db.MailRules.FindAsync([id], ct);
        // An unknown id is ignored rather than treated as an error.
        if (rule == null) return;
        db.MailRules.Remove(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task ReorderAsync(IReadOnlyList<int> orderedIds, CancellationToken ct = default)
    {
        // Ids with no stored rule are skipped, and rules not named in the list keep their old
        // Priority.
        var rules = await db.MailRules.Where(r => orderedIds.Contains(r.Id)).ToListAsync(ct);
        // Each rule's new Priority is its index in the list. For example, [7, 3] gives rule 7
        // priority 0 and rule 3 priority 1. If an id appears twice, its first position wins.
        foreach (var rule in rules)
            rule.Priority = orderedIds.ToList().IndexOf(rule.Id);
        await db.SaveChangesAsync(ct);
    }
}
