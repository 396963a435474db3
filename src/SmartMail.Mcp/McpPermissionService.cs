using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.Mcp;

/// <summary>
/// Decides whether the MCP client may act. Reading is always allowed; in test mode nothing that
/// writes is. Destructive actions ("Niveau 3 — vereist bevestiging") wait for the user: a pending
/// PermissionRequest is stored, which the desktop shows, and the answer is read back from the
/// shared database. Denied, or no answer in time, means RequiresConfirmation.
/// </summary>
public sealed class McpPermissionService(ApplicationSettingsService settings, MailDbContext db)
{
    private static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    public async Task<McpPermissionCheck> CheckAsync(McpPermissionLevel level, CancellationToken ct = default)
    {
        if (level == McpPermissionLevel.Read) return McpPermissionCheck.Allowed;
        if (await settings.IsTestModeAsync(ct)) return McpPermissionCheck.TestModeBlocked;
        if (level != McpPermissionLevel.Destructive) return McpPermissionCheck.Allowed;

        var request = new PermissionRequest
        {
            Action = "Destructieve actie via MCP",
            Description = "Niveau 3 — vereist bevestiging",
            RiskLevel = RiskLevel.High,
            Status = PermissionRequestStatus.Pending
        };
        db.PermissionRequests.Add(request);
        await db.SaveChangesAsync(ct);

        var deadline = DateTime.UtcNow + ConfirmationTimeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(PollInterval, ct);
            await db.Entry(request).ReloadAsync(ct);
            if (request.Status == PermissionRequestStatus.Approved) return McpPermissionCheck.Allowed;
            if (request.Status != PermissionRequestStatus.Pending) return McpPermissionCheck.RequiresConfirmation;
        }

        request.Status = PermissionRequestStatus.TimedOut;
        request.RespondedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return McpPermissionCheck.RequiresConfirmation;
    }

    /// <summary>
    /// Sending is allowed only while the user has switched on "McpSendMailEnabled", and never in
    /// test mode.
    /// </summary>
    public async Task<McpPermissionCheck> CheckSendMailAsync(CancellationToken ct = default)
    {
        if (await settings.IsTestModeAsync(ct)) return McpPermissionCheck.TestModeBlocked;
        return await settings.GetMcpSendMailEnabledAsync(ct)
            ? McpPermissionCheck.Allowed
            : McpPermissionCheck.RequiresConfirmation;
    }
}
