using SmartMail.Domain.Enums;

namespace SmartMail.AI.Pipeline;

/// <summary>
/// Represents the outcome of applying a rule condition to an email.
/// </summary>
public record RuleEngineResult(
    RuleAction Action,
    string? ActionValue,
    bool SkipAiProcessing,
    string RuleName
);
