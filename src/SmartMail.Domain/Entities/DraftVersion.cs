namespace SmartMail.Domain.Entities;

/// <summary>
/// An earlier text of a draft; VersionNumber rises from 1.
/// </summary>
public class DraftVersion
{
    public int Id { get; set; }
    public int DraftId { get; set; }
    public int VersionNumber { get; set; }
    public string BodyText { get; set; } = string.Empty;
    public string? BodyHtml { get; set; }
    public string CreatedBy { get; set; } = "User";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Draft? Draft { get; set; }
}
