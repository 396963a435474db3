/*
 * Reads AI usage for one calendar month, both per provider and as a total cost in cents.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IAiUsageRepository
{
    Task<IReadOnlyList<MonthlyProviderUsage>> GetMonthlyAsync(int year, int month, CancellationToken ct = default);
    Task<decimal> GetTotalCostCentsAsync(int year, int month, CancellationToken ct = default);
}
