namespace SmartMail.Domain.Entities;

/// <summary>
/// An action the MCP client asks to do that waits for the user's approval.
/// </summary>
public class PermissionRequest
{
    public int Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Description { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public PermissionRequestStatus Status { get; set; }
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;
    public DateTime? RespondedAt { get; set; }
}
