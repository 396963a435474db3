/*
 * Writes audit entries and reads them back, either the most recent or filtered by actor, action
 * and time range.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface IAuditLogger
{
    /// <summary>
    /// Only actor and action are required; result defaults to Success and risk to Low.
    /// </summary>
    Task LogAsync(
        AuditActor actor,
        string action,
        AuditResult result = AuditResult.Success,
        RiskLevel riskLevel = RiskLevel.Low,
        string? objectType = null,
        int? objectId = null,
        string? notes = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<AuditLogEntry>> GetRecentAsync(int limit = 100, CancellationToken ct = default);
    /// <summary>
    /// Here actor is a nullable string filter, not the enum used when logging.
    /// </summary>
    Task<IReadOnlyList<AuditLogEntry>> SearchAsync(
        string? actor, string? action, DateTime? from, DateTime? to,
        int limit = 200, CancellationToken ct = default);
}
