namespace SmartMail.Domain.Entities;

/// <summary>
/// One queued AI task. A job is handed out only once ScheduledAt has come; failures retry up to
/// MaxRetries.
/// </summary>
public class AiJob
{
    public int Id { get; set; }
    public int? MessageId { get; set; }
    public int? DraftId { get; set; }
    public AiTaskType JobType { get; set; }
    public AiJobStatus Status { get; set; }
    public string? CustomInstructions { get; set; }
    public int RetryCount { get; set; }
    public int MaxRetries { get; set; } = 3;
    public string? LastErrorMessage { get; set; }
    public DateTime ScheduledAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailMessage? Message { get; set; }
}
