/*
 * A conversation kept per account; deleting it keeps its messages and sets their ThreadId to null.
 */
namespace SmartMail.Domain.Entities;

/// <summary>
/// Messages that belong to one conversation.
/// </summary>
public class MailThread
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string? Subject { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
    public ICollection<MailMessage> Messages { get; set; } = new List<MailMessage>();
}
