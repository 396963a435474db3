/*
 * Polls the database every two seconds for permission requests that are still pending, oldest id
 * first, and asks the user about each one in turn in a modal Yes/No box on the UI thread. After
 * each answer the row is reloaded, and only a row that is still pending gets Approved or Denied
 * with a UTC response time. One scope and context serve a whole pass. Errors other than shutdown
 * are logged, and the loop waits one interval before trying again.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.Desktop.Services;

/// <summary>
/// Asks the user about each pending PermissionRequest of the MCP server and stores the answer on
/// the row, where the waiting server reads it. A request that timed out meanwhile keeps its
/// status.
/// </summary>
public sealed class PermissionPromptWorker(IServiceScopeFactory scopes, ILogger<PermissionPromptWorker> logger) : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A fresh scope per pass means the context does not keep tracked rows from an
                // earlier pass.
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
                var pending = await db.PermissionRequests
                    .Where(r => r.Status == PermissionRequestStatus.Pending)
                    .OrderBy(r => r.Id).ToListAsync(stoppingToken);
                foreach (var request in pending)
                {
                    var approved = await AskAsync(request);
                    // The dialog can stay open for a long time, so the values read before it are
                    // stale; the reload lets the check below see a status that was changed
                    // meanwhile.
                    await db.Entry(request).ReloadAsync(stoppingToken);
                    if (request.Status != PermissionRequestStatus.Pending) continue;
                    request.Status = approved ? PermissionRequestStatus.Approved : PermissionRequestStatus.Denied;
                    request.RespondedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync(stoppingToken);
                }
                // The delay comes only after every pending row of this pass has been handled, so
                // the next pass starts two seconds after the last answer.
                await Task.Delay(PollInterval, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The filter ends the loop only for cancellation caused by shutdown; any other
                // cancellation goes to the general handler and is retried.
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fout bij het afhandelen van MCP-toestemmingsverzoeken");
                await Task.Delay(PollInterval, stoppingToken);
            }
        }
    }

    /// <summary>
    /// Awaiting the dispatcher call hands the dialog's result back to the worker, so the questions
    /// appear one at a time and never overlap.
    /// </summary>
    private static async Task<bool> AskAsync(PermissionRequest request)
        => await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            MessageBox.Show(
                $"De AI-agent (MCP) vraagt toestemming voor: {request.Action}\n{request.Description}\n\nToestaan?",
                "Toestemming gevraagd", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
}
