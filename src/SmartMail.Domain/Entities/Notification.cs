/*
 * An in-app notice with a title, text and read flag, created unread with a UTC creation time.
 */
namespace SmartMail.Domain.Entities;

public class Notification
{
    public int Id { get; set; }
    public NotificationType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
