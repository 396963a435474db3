/*
 * Exposes read-only MCP tools that report AI jobs, audit log entries and the current test-mode and
 * permission status. The job tools open a new DI scope on each call to resolve MailDbContext. The
 * audit logger and settings service come straight from the constructor. Each tool reads its data
 * first, then records its own call through the audit logger, and returns the string built by
 * McpResponse.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Interfaces;
using SmartMail.Persistence;

namespace SmartMail.Mcp.Tools;

/// <summary>
/// MCP tools for system diagnostics: jobs, audit log, permissions.
/// </summary>
[McpServerToolType]
public class SystemTools
{
    private readonly IAuditLogger _audit;
    private readonly ApplicationSettingsService _settings;
    /// <summary>
    /// Used only to create a scope per job call, so each call resolves its own MailDbContext and
    /// disposes of it when the scope ends.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public SystemTools(IAuditLogger audit, ApplicationSettingsService settings, IServiceProvider serviceProvider)
    {
        _audit = audit;
        _settings = settings;
        _serviceProvider = serviceProvider;
    }

    [McpServerTool(Name = "jobs.list", ReadOnly = true), Description("Geeft een lijst van AI-jobs.")]
    public async Task<string> JobsList(
        [Description("Status filter: Pending, Running, Completed, Failed (optioneel)")] string? status = null,
        [Description("Maximum aantal resultaten")] int limit = 20,
        CancellationToken ct = default)
    {
        // Parsing ignores case, so "running" matches Running. A string that fails to parse, such
        // as "done", leaves the filter null, and the call then returns jobs of every status
        // instead of an error.
        AiJobStatus? statusFilter = null;
        if (status != null && Enum.TryParse<AiJobStatus>(status, true, out var parsed))
            statusFilter = parsed;

        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();

        var query = db.AiJobs.AsQueryable();
        if (statusFilter.HasValue)
            query = query.Where(j => j.Status == statusFilter.Value);

        // Jobs come newest first by CreatedAt. The requested limit is capped at 100, so a limit of
        // 500 still yields at most 100 jobs.
        var jobs = await query
            .OrderByDescending(j => j.CreatedAt)
            .Take(Math.Min(limit, 100))
            .ToListAsync(ct);

        await _audit.LogAsync(AuditActor.Mcp, "jobs.list", ct: ct);

        return McpResponse.Ok(new
        {
            jobs = jobs.Select(j => new
            {
                j.Id,
                type = j.JobType.ToString(),
                status = j.Status.ToString(),
                j.MessageId,
                j.DraftId,
                j.RetryCount,
                j.LastErrorMessage,
                scheduledAt = j.ScheduledAt,
                startedAt = j.StartedAt,
                completedAt = j.CompletedAt
            })
        });
    }

    [McpServerTool(Name = "jobs.get", ReadOnly = true), Description("Haalt details van een specifieke AI-job op.")]
    public async Task<string> JobsGet(
        [Description("ID van de job")] int jobId,
        CancellationToken ct = default)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();

        // This is a primary-key lookup that yields null when no job has this id. In that case the
        // method returns NotFound before the audit call, so lookups that miss are not logged.
        var job = await db.AiJobs.FindAsync([jobId], ct);
        if (job == null)
            return McpResponse.NotFound("AiJob", jobId);

        // Unlike jobs.list, this entry records the object type and id of the job that was read.
        await _audit.LogAsync(AuditActor.Mcp, "jobs.get", objectType: "AiJob", objectId: jobId, ct: ct);

        return McpResponse.Ok(new
        {
            job.Id,
            type = job.JobType.ToString(),
            status = job.Status.ToString(),
            job.MessageId,
            job.DraftId,
            job.RetryCount,
            job.MaxRetries,
            job.LastErrorMessage,
            scheduledAt = job.ScheduledAt,
            startedAt = job.StartedAt,
            completedAt = job.CompletedAt,
            createdAt = job.CreatedAt
        });
    }

    [McpServerTool(Name = "audit.list", ReadOnly = true), Description("Haalt auditlog-entries op.")]
    public async Task<string> AuditList(
        [Description("Maximum aantal resultaten")] int limit = 50,
        [Description("Filter op actor: User, Mcp, Background, System")] string? actor = null,
        CancellationToken ct = default)
    {
        // The actor filter runs in memory after the recent entries are fetched, so it can return
        // fewer than the limit. For example, with a limit of 50 and only 10 Mcp entries among
        // them, the call returns 10. An actor string that fails to parse leaves the entries
        // unfiltered.
        var entries = await _audit.GetRecentAsync(limit, ct);

        if (actor != null && Enum.TryParse<AuditActor>(actor, true, out var actorFilter))
            entries = entries.Where(e => e.Actor == actorFilter).ToList();

        // The entry is logged after the fetch, so this call's own audit entry never appears in the
        // list it returns.
        await _audit.LogAsync(AuditActor.Mcp, "audit.list", ct: ct);

        return McpResponse.Ok(new
        {
            entries = entries.Select(e => new
            {
                e.Id,
                e.Timestamp,
                actor = e.Actor.ToString(),
                e.Action,
                result = e.Result.ToString(),
                risk = e.RiskLevel.ToString(),
                e.ObjectType,
                e.ObjectId,
                e.Notes
            })
        });
    }

    [McpServerTool(Name = "permissions.get", ReadOnly = true), Description("Geeft de huidige toestemmingsstatus en of testmodus actief is.")]
    public async Task<string> PermissionsGet(CancellationToken ct = default)
    {
        // Only the test-mode flag comes from settings. The levels block below is fixed text, and
        // it marks only Destructive as requiring confirmation.
        var testMode = await _settings.IsTestModeAsync(ct);

        await _audit.LogAsync(AuditActor.Mcp, "permissions.get", ct: ct);

        return McpResponse.Ok(new
        {
            testMode,
            levels = new
            {
                read = new { level = "Read", description = "Lezen en analyseren", requiresConfirmation = false },
                write = new { level = "Write", description = "Concepten en organiseren", requiresConfirmation = false },
                destructive = new { level = "Destructive", description = "Risicovolle acties (verzenden, verwijderen)", requiresConfirmation = true, alwaysLogged = true }
            }
        });
    }
}
