/*
 * Turns the monthly AI usage records from the repository into dashboard totals and sends budget
 * alerts at two thresholds. CheckBudgetAsync reads the budget from the settings service, sums the
 * current UTC month's cost and picks a level of 0, 80 or 100. It then compares that level with the
 * one already recorded for this month under a single settings key, which GetNotifiedLevelAsync
 * parses.
 */
using Microsoft.Extensions.Logging;
using SmartMail.Domain;
using SmartMail.Domain.Interfaces;
using SmartMail.Application.Interfaces;

namespace SmartMail.Application.Services;

/// Dashboard-statistieken over AI-gebruik + budgetalerts.
public class AiUsageService
{
    private readonly IAiUsageRepository _usageRepo;
    private readonly INotificationService _notificationService;
    private readonly ApplicationSettingsService _settingsService;
    private readonly ILogger<AiUsageService> _logger;

    /// Standaard budgetlimiet: €10,- = 1000 cent; aanpasbaar als "AiMonthlyBudgetCents".
    private static readonly decimal DefaultBudgetCents = 1000m;
    private const string BudgetSettingKey = "AiMonthlyBudgetCents";
    /// <summary>
    /// Holds "yyyy-MM:level", for example "2024-05:80", as written by CheckBudgetAsync.
    /// </summary>
    private const string WarningShownSettingKey = "AiBudgetWarningShown";

    public AiUsageService(
        IAiUsageRepository usageRepo,
        INotificationService notificationService,
        ApplicationSettingsService settingsService,
        ILogger<AiUsageService> logger)
    {
        _usageRepo = usageRepo;
        _notificationService = notificationService;
        _settingsService = settingsService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<MonthlyProviderUsage>> GetMonthlyUsageAsync(
        int year, int month, CancellationToken ct = default)
        => await _usageRepo.GetMonthlyAsync(year, month, ct);

    public async Task<decimal> GetCurrentMonthTotalCentsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // The month is taken from UTC, so the month boundary follows UTC rather than local time.
        var monthly = await _usageRepo.GetMonthlyAsync(now.Year, now.Month, ct);
        // Adds up the costs of all providers; an empty month gives 0.
        return monthly.Sum(u => u.TotalCostCents);
    }

    /// Roep aan na elke registratie; stuurt max. éénmaal per (maand, niveau) een melding
    /// zodat we niet bombarderen als het budget langzaam tot 80% en later tot 100% klimt.
    public async Task CheckBudgetAsync(CancellationToken ct = default)
    {
        var budget = await _settingsService.GetDecimalAsync(BudgetSettingKey, DefaultBudgetCents, ct);
        var currentCost = await GetCurrentMonthTotalCentsAsync(ct);

        // 0 = niets, 80 = drempel 80%, 100 = budget op/overschreden
        var level = currentCost >= budget ? 100 : currentCost >= budget * 0.8m ? 80 : 0;
        // Below 80% the stored state is not read at all. For example, with a budget of 1000 and a
        // cost of 850, the cost passes 800, so the level is 80.
        if (level == 0) return;

        var monthKey = DateTime.UtcNow.ToString("yyyy-MM");
        var alreadyShown = await GetNotifiedLevelAsync(monthKey, ct);
        // A level is only reported once. Going from 80 to 100 still alerts, but a drop back to 80
        // after 100 does not. In a new month the stored level reads as 0, so alerts start again.
        if (level <= alreadyShown) return;

        if (level == 100)
        {
            _logger.LogWarning(
                "AI-budgetlimiet bereikt: {Cost}ct van {Budget}ct", currentCost, budget);
            await _notificationService.ShowAsync(
                NotificationType.BudgetWarning,
                "AI-budgetlimiet bereikt",
                $"De AI-kosten dit maand zijn €{currentCost / 100:F2}, het budget is €{budget / 100:F2}.",
                ct);
        }
        else
        {
            _logger.LogInformation(
                "AI-budget voor 80% gebruikt: {Cost}ct van {Budget}ct", currentCost, budget);
            await _notificationService.ShowAsync(
                NotificationType.BudgetWarning,
                "AI-budget bijna op",
                $"80% van het AI-budget gebruikt (€{currentCost / 100:F2} van €{budget / 100:F2}).",
                ct);
        }

        // The level is stored only after the notification call returns. If that call throws, the
        // next check tries the alert again.
        await _settingsService.SetAsync(WarningShownSettingKey, $"{monthKey}:{level}", "AI", ct);
    }

    private async Task<int> GetNotifiedLevelAsync(string monthKey, CancellationToken ct)
    {
        // Returns 0 when the setting is missing, malformed or belongs to another month.
        var stored = await _settingsService.GetAsync(WarningShownSettingKey, ct);
        if (stored is null) return 0;
        var parts = stored.Split(':');
        return parts.Length == 2 && parts[0] == monthKey && int.TryParse(parts[1], out var level)
            ? level
            : 0;
    }
}
