/*
 * Positional record with value equality that holds one provider's request, token and cost totals
 * for a given year and month.
 */
namespace SmartMail.Domain.Interfaces;

public record MonthlyProviderUsage(
    int Year, int Month, string Provider,
    int TotalRequests, int SuccessfulRequests,
    long TotalInputTokens, long TotalOutputTokens,
    decimal TotalCostCents);
