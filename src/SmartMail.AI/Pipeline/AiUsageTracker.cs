/*
 * Records one row per AI call. RecordAsync prices the call from a static per-model rate table when
 * both token counts are known, builds an AiRequest entity and saves it through a MailDbContext
 * taken from a new DI scope. Save failures are logged, not thrown, so tracking never breaks the
 * caller's AI flow.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.AI.Pipeline;

public interface IAiUsageTracker
{
    /// <summary>
    /// Omitted arguments describe a failed call with zero duration and no tokens, so a caller must
    /// pass success explicitly for a successful call.
    /// </summary>
    Task RecordAsync(
        AiTaskType taskType, string provider, string model,
        int? messageId, int? draftId = null, int? accountId = null,
        int? inputTokens = null, int? outputTokens = null, long durationMs = 0,
        bool success = false, string? errorMessage = null,
        CancellationToken ct = default);
}

public class AiUsageTracker : IAiUsageTracker
{
    // Prijzen in centen per 1k tokens
    private static readonly Dictionary<string, (decimal Input, decimal Output)> _pricing = new()
    {
        ["gpt-4o-mini"] = (0.015m, 0.06m),
        ["gpt-4o"] = (0.25m, 1.00m),
        ["claude-haiku-4-5-20251001"] = (0.008m, 0.04m),
        ["claude-sonnet-4-6"] = (0.30m, 1.50m),
        ["claude-opus-4-8"] = (1.50m, 7.50m),
    };

    private readonly IServiceProvider _services;
    private readonly ILogger<AiUsageTracker> _logger;

    public AiUsageTracker(IServiceProvider services, ILogger<AiUsageTracker> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task RecordAsync(
        AiTaskType taskType, string provider, string model,
        int? messageId, int? draftId = null, int? accountId = null,
        int? inputTokens = null, int? outputTokens = null, long durationMs = 0,
        bool success = false, string? errorMessage = null,
        CancellationToken ct = default)
    {
        // Cost stays null unless both token counts are present and the model string is an exact,
        // case-sensitive key of the rate table. For example, 2000 input and 500 output tokens at
        // rates 0.015 and 0.06 give (30 + 30) / 1000 = 0.06 cents.
        decimal? cost = null;
        if (inputTokens.HasValue && outputTokens.HasValue && _pricing.TryGetValue(model, out var price))
            cost = (inputTokens.Value * price.Input + outputTokens.Value * price.Output) / 1000m;

        var record = new AiRequest
        {
            TaskType = taskType,
            AiProvider = provider,
            AiModel = model,
            MessageId = messageId,
            DraftId = draftId,
            AccountId = accountId,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            EstimatedCostCents = cost,
            DurationMs = durationMs,
            Success = success,
            ErrorMessage = errorMessage
        };

        // The catch takes every exception, including cancellation through ct, so RecordAsync
        // completes normally even when nothing was stored.
        try
        {
            // The context is resolved from a scope created for this call and disposed when it
            // ends, so the record is not saved through any context the caller holds.
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
            db.AiRequests.Add(record);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fout bij opslaan van AI-gebruiksrecord");
        }
    }
}
