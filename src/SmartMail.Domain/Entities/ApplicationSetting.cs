namespace SmartMail.Domain.Entities;

/// <summary>
/// One setting, stored as text under a unique key.
/// </summary>
public class ApplicationSetting
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Category { get; set; } = "General";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
