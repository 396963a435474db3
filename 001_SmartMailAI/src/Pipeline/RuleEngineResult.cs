namespace SmartMail.AI.Pipeline;

/// <summary>
/// Represents the outcome of applying a rule condition to an email.
/// FolderPath carries the matched rule's ActionValue. MatchedRule is null when nothing matched.
/// </summary>
public record RuleEngineResult(
    RuleAction Action,
    string? FolderPath,
    bool SkipAi,
    string? MatchedRule);
