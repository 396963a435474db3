namespace SmartMail.Domain.Entities;

/// <summary>
/// One Markdown file of the user's style profile, with its versions, oldest first.
/// </summary>
public class StyleProfileFile
{
    public int Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<StyleProfileVersion> Versions { get; set; } = new List<StyleProfileVersion>();
}
