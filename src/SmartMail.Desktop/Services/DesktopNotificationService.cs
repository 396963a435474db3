using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.Services;

/// <summary>
/// The desktop's notifications: each is stored, so it can be read again later, and shown as a
/// balloon on the tray icon that MainWindow hands over.
/// </summary>
public sealed class DesktopNotificationService(IServiceScopeFactory scopes) : INotificationService
{
    private System.Windows.Forms.NotifyIcon? _notifyIcon;

    public void SetNotifyIcon(System.Windows.Forms.NotifyIcon notifyIcon) => _notifyIcon = notifyIcon;

    public async Task ShowAsync(NotificationType type, string title, string message, CancellationToken ct = default)
    {
        using (var scope = scopes.CreateScope())
            await scope.ServiceProvider.GetRequiredService<INotificationRepository>()
                .AddAsync(new Notification { Type = type, Title = title, Message = message }, ct);

        var icon = type is NotificationType.SyncError or NotificationType.AiError or NotificationType.BudgetWarning
            ? System.Windows.Forms.ToolTipIcon.Warning
            : System.Windows.Forms.ToolTipIcon.Info;
        // The tray icon belongs to the UI thread.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(
            () => _notifyIcon?.ShowBalloonTip(5000, title, message, icon));
    }

    public async Task<IReadOnlyList<Notification>> GetUnreadAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<INotificationRepository>().GetUnreadAsync(ct);
    }

    public async Task MarkReadAsync(int notificationId, CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        await scope.ServiceProvider.GetRequiredService<INotificationRepository>().MarkReadAsync(notificationId, ct);
    }
}
