/*
 * The user's display name and language, "nl" unless set, with UTC creation and update times.
 */
namespace SmartMail.Domain.Entities;

public class UserProfile
{
    public int Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Language { get; set; } = "nl";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
