namespace SmartMail.Domain.Entities;

/// <summary>
/// One call to an AI provider, for usage and cost totals; the cost is null for unknown models.
/// </summary>
public class AiRequest
{
    public int Id { get; set; }
    public AiTaskType TaskType { get; set; }
    public string AiProvider { get; set; } = string.Empty;
    public string AiModel { get; set; } = string.Empty;
    public int? MessageId { get; set; }
    public int? DraftId { get; set; }
    public int? AccountId { get; set; }
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public decimal? EstimatedCostCents { get; set; }
    public long DurationMs { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
