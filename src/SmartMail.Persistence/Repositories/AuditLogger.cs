/*
 * Appends audit entries and reads them back newest first by Id, either the latest ones or those
 * filtered by actor, action text and time range.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

/// <summary>
/// Writes the audit log to its own table; entries are only ever added.
/// </summary>
public class AuditLogger(MailDbContext db) : IAuditLogger
{
    /// <summary>
    /// Each call saves at once, so the entry is stored even if the caller saves nothing else; other
    /// pending changes on the same scoped context are saved with it.
    /// </summary>
    public async Task LogAsync(
        AuditActor actor, string action, AuditResult result = AuditResult.Success, RiskLevel riskLevel = RiskLevel.Low,
        string? objectType = null, int? objectId = null, string? notes = null,
        CancellationToken ct = default)
    {
        db.AuditLog.Add(new AuditLogEntry
        {
            Actor = actor, Action = action, Result = result, RiskLevel = riskLevel,
            ObjectType = objectType, ObjectId = objectId, Notes = notes
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Orders by Id, not Timestamp, so insertion order decides what counts as recent.
    /// </summary>
    public async Task<IReadOnlyList<AuditLogEntry>> GetRecentAsync(int limit = 100, CancellationToken ct = default)
        => await db.AuditLog.OrderByDescending(e => e.Id).Take(limit).ToListAsync(ct);

    /// <summary>
    /// An actor name that is no AuditActor matches nothing; from and to are inclusive.
    /// </summary>
    public async Task<IReadOnlyList<AuditLogEntry>> SearchAsync(
        string? actor, string? action, DateTime? from, DateTime? to,
        int limit = 200, CancellationToken ct = default)
    {
        var q = db.AuditLog.AsQueryable();
        if (!string.IsNullOrEmpty(actor))
        {
            // Parsing ignores case; an unknown name returns an empty list without querying the
            // database.
            if (!Enum.TryParse<AuditActor>(actor, true, out var parsed)) return [];
            q = q.Where(e => e.Actor == parsed);
        }
        // A substring match, so "send" also matches any action whose name contains it.
        if (!string.IsNullOrEmpty(action)) q = q.Where(e => e.Action.Contains(action));
        if (from.HasValue) q = q.Where(e => e.Timestamp >= from.Value);
        // Compares the exact instant, so a to of midnight leaves out entries later that same day.
        if (to.HasValue) q = q.Where(e => e.Timestamp <= to.Value);
        return await q.OrderByDescending(e => e.Id).Take(limit).ToListAsync(ct);
    }
}
