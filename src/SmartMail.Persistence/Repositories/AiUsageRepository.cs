/*
 * Reports AI request usage for one calendar month: per-provider totals of requests, successes,
 * tokens and estimated cost, or the month's total cost alone. Both queries use the same UTC
 * window.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class AiUsageRepository : IAiUsageRepository
{
    private readonly MailDbContext _db;

    public AiUsageRepository(MailDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<MonthlyProviderUsage>> GetMonthlyAsync(
        int year, int month, CancellationToken ct = default)
    {
        // The window runs from the first of the month at UTC midnight up to, but not including,
        // the next month's first; for month 12, AddMonths rolls over into month 1 of the next
        // year. An out-of-range month makes the DateTime constructor throw.
        var from = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        var to   = from.AddMonths(1);

        // Providers with no requests in the window produce no row. Token counts are widened to
        // long before summing, and null token or cost values add zero.
        return await _db.AiRequests
            .Where(r => r.CreatedAt >= from && r.CreatedAt < to)
            .GroupBy(r => r.AiProvider)
            .Select(g => new MonthlyProviderUsage(
                Year:          year,
                Month:         month,
                Provider:      g.Key,
                TotalRequests: g.Count(),
                SuccessfulRequests: g.Count(r => r.Success),
                TotalInputTokens:  g.Sum(r => (long?)r.InputTokens ?? 0),
                TotalOutputTokens: g.Sum(r => (long?)r.OutputTokens ?? 0),
                TotalCostCents: g.Sum(r => r.EstimatedCostCents ?? 0)))
            .ToListAsync(ct);
    }

    public async Task<decimal> GetTotalCostCentsAsync(int year, int month, CancellationToken ct = default)
    {
        var from = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        var to   = from.AddMonths(1);

        // A month with no requests sums to 0.
        return await _db.AiRequests
            .Where(r => r.CreatedAt >= from && r.CreatedAt < to)
            .SumAsync(r => r.EstimatedCostCents ?? 0, ct);
    }
}
