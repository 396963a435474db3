/*
 * Carries the engine's decision. FolderPath holds the matched rule's ActionValue.
 */
namespace SmartMail.AI.Pipeline;

public record RuleEngineResult(
    RuleAction Action,
    string? FolderPath,
    bool SkipAi,
    string? MatchedRule);
