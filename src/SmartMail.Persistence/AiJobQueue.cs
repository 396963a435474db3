using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;

namespace SmartMail.Persistence;

/// <summary>
/// The AI job queue over the AiJobs table, so queued work survives a restart and both programs
/// see the same jobs. One instance serves the whole process: each call opens its own context,
/// and the signal lets a waiting worker wake as soon as work is queued or triggered.
/// </summary>
public sealed class AiJobQueue(IServiceScopeFactory scopes) : IAiJobQueue
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public async Task EnqueueAsync(AiJob job, CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
        db.AiJobs.Add(job);
        await db.SaveChangesAsync(ct);
        await TriggerAsync(ct);
    }

    /// <summary>
    /// Hands out the oldest pending job whose ScheduledAt has come and marks it Running, so it is
    /// handed out once; null when none is due.
    /// </summary>
    public async Task<AiJob?> DequeueAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
        var now = DateTime.UtcNow;
        var job = await db.AiJobs
            .Where(j => j.Status == AiJobStatus.Pending && j.ScheduledAt <= now)
            .OrderBy(j => j.ScheduledAt).ThenBy(j => j.Id)
            .FirstOrDefaultAsync(ct);
        if (job is null) return null;

        job.Status = AiJobStatus.Running;
        job.StartedAt = now;
        await db.SaveChangesAsync(ct);
        return job;
    }

    public async Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
        return await db.AiJobs.CountAsync(j => j.Status == AiJobStatus.Pending, ct);
    }

    /// <summary>
    /// Only a pending job can be cancelled; a running or finished one keeps its status.
    /// </summary>
    public async Task CancelAsync(int jobId, CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
        var job = await db.AiJobs.FindAsync([jobId], ct);
        if (job is null || job.Status != AiJobStatus.Pending) return;
        job.Status = AiJobStatus.Cancelled;
        await db.SaveChangesAsync(ct);
    }

    public Task TriggerAsync(CancellationToken ct = default)
    {
        // The count never exceeds one: many triggers before the worker wakes fold into one.
        if (_signal.CurrentCount == 0)
        {
            try { _signal.Release(); } catch (SemaphoreFullException) { }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits until work is enqueued or triggered, or the timeout passes; true when woken.
    /// </summary>
    public Task<bool> WaitForWorkAsync(TimeSpan timeout, CancellationToken ct = default)
        => _signal.WaitAsync(timeout, ct);
}
