/*
 * Stores one AI summary of a message, along with the provider and model that made it.
 */
namespace SmartMail.Domain.Entities;

public class AiSummary
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    /// <summary>
    /// Shown as it is in the detail pane.
    /// </summary>
    public string SummaryText { get; set; } = string.Empty;
    public string SummaryType { get; set; } = string.Empty;
    public string AiProvider { get; set; } = string.Empty;
    public string AiModel { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailMessage? Message { get; set; }
}
