namespace SmartMail.Domain.Entities;

/// <summary>
/// One action by the user, the MCP client or the background work; ObjectType and ObjectId name
/// what it touched.
/// </summary>
public class AuditLogEntry
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public AuditActor Actor { get; set; }
    public string Action { get; set; } = string.Empty;
    public AuditResult Result { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public string? ObjectType { get; set; }
    public int? ObjectId { get; set; }
    public string? Notes { get; set; }
}
