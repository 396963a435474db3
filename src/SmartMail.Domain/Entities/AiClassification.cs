/*
 * Stores a classification record; MessageDetailViewModel turns its primary category, confidence,
 * priority and prompt-injection flag into the reader's classification line.
 */
namespace SmartMail.Domain.Entities;

/// <summary>
/// The AI's verdict on one message; SecurityWarningsJson is a JSON array of strings.
/// </summary>
public class AiClassification
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    public ClassificationCategory PrimaryClassification { get; set; }
    public ClassificationCategory? SecondaryClassification { get; set; }
    /// <summary>
    /// Shown with the P0 format, so 0.87 appears as 87 percent.
    /// </summary>
    public double ConfidenceScore { get; set; }
    public Priority Priority { get; set; } = Priority.Normal;
    public NeedsReply NeedsReply { get; set; } = NeedsReply.Unknown;
    public string? Reasoning { get; set; }
    public string? SecurityWarningsJson { get; set; }
    public bool IsPromptInjectionRisk { get; set; }
    public string AiProvider { get; set; } = string.Empty;
    public string AiModel { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailMessage? Message { get; set; }
}
