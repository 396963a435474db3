namespace SmartMail.Domain.Entities;

/// <summary>
/// An address seen in mail; Domain is the part after the '@', kept for domain lookups.
/// </summary>
public class MailAddress
{
    public int Id { get; set; }
    public string Address { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string Domain { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
