/*
 * Decides per message what happens before AI processing. EvaluateAsync checks blocked senders,
 * then trusted senders, then active rules, and returns a RuleEngineResult from the first that
 * applies. Entries and rules without an AccountId apply to every account. Each evaluation reads
 * through its own scoped MailDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.AI.Pipeline;

public enum RuleAction
{
    None,
    MoveToSpam,
    MoveToFolder,
    MarkAsRead,
    SkipAi,
    Label
}

public class MailRuleEngine
{
    private readonly IServiceProvider _services;
    private readonly ILogger<MailRuleEngine> _logger;

    public MailRuleEngine(IServiceProvider services, ILogger<MailRuleEngine> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task<RuleEngineResult> EvaluateAsync(MailMessage message, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();

        // Blocklist en trusted senders hebben voorrang op AI én regels
        var blocked = await db.BlockedSenders
            .AnyAsync(b => (b.AccountId == null || b.AccountId == message.AccountId) &&
                (b.IsDomain ? message.SenderAddress != null && message.SenderAddress.EndsWith("@" + b.Value) : message.SenderAddress == b.Value), ct);
        if (blocked)
        {
            _logger.LogInformation("Bericht {Id} van geblokkeerde afzender {Sender} → naar Spam", message.Id, message.SenderAddress);
            return new RuleEngineResult(RuleAction.MoveToSpam, null, SkipAi: true, MatchedRule: "Geblokkeerde afzender");
        }

        var trusted = await db.TrustedSenders
            .AnyAsync(t => (t.AccountId == null || t.AccountId == message.AccountId) &&
                (t.IsDomain ? message.SenderAddress != null && message.SenderAddress.EndsWith("@" + t.Value) : message.SenderAddress == t.Value), ct);
        // A trusted sender ends evaluation here, so no user rule runs for it, and AI is skipped.
        if (trusted)
        {
            _logger.LogDebug("Bericht {Id} van vertrouwde afzender, AI overgeslagen", message.Id);
            return new RuleEngineResult(RuleAction.None, null, SkipAi: true, MatchedRule: "Vertrouwde afzender");
        }

        // Lower Priority values are tried first. Rules with equal Priority have no defined order
        // among themselves.
        var rules = await db.MailRules
            .Where(r => r.IsActive && (r.AccountId == null || r.AccountId == message.AccountId))
            .OrderBy(r => r.Priority)
            .ToListAsync(ct);

        foreach (var rule in rules)
        {
            // The first matching rule decides the result, and later rules are not checked.
            if (!Matches(rule, message)) continue;

            _logger.LogInformation("Regel '{Rule}' past op bericht {Id}, actie: {Action}",
                rule.Name, message.Id, rule.Action);

            // The action text is matched exactly and case-sensitively. Any other text, including
            // "Label", yields None, yet still ends evaluation with this rule's name.
            var action = rule.Action switch
            {
                "MoveToSpam" => RuleAction.MoveToSpam,
                "MoveToFolder" => RuleAction.MoveToFolder,
                "MarkAsRead" => RuleAction.MarkAsRead,
                "SkipAi" => RuleAction.SkipAi,
                _ => RuleAction.None
            };

            // AI is skipped only for MoveToSpam and SkipAi. ActionValue is passed as FolderPath
            // whatever the action is.
            return new RuleEngineResult(action, rule.ActionValue, SkipAi: action is RuleAction.MoveToSpam or RuleAction.SkipAi, MatchedRule: rule.Name);
        }

        // No block, trust or rule applies, so the message goes on to AI unchanged.
        return new RuleEngineResult(RuleAction.None, null, false, null);
    }

    private static bool Matches(MailRule rule, MailMessage message)
    {
        return rule.ConditionType switch
        {
            "SenderContains" => message.SenderAddress?.Contains(rule.ConditionValue, StringComparison.OrdinalIgnoreCase) == true,
            "SubjectContains" => message.Subject?.Contains(rule.ConditionValue, StringComparison.OrdinalIgnoreCase) == true,
            "SenderDomain" => message.SenderAddress?.EndsWith("@" + rule.ConditionValue, StringComparison.OrdinalIgnoreCase) == true,
            "BodyContains" => message.BodyText?.Contains(rule.ConditionValue, StringComparison.OrdinalIgnoreCase) == true,
            _ => false
        };
    }
}
