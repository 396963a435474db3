// src/SmartMail.Application/Interfaces/INotificationService.cs
using SmartMail.Domain;

namespace SmartMail.Application.Interfaces;

public interface INotificationService
{
    Task ShowAsync(NotificationType type, string title, string message, CancellationToken ct = default);
    /// <summary>
    /// Returns stored Notification entities; a caller passes one's integer id to MarkReadAsync to
    /// mark it read.
    /// </summary>
    Task<IReadOnlyList<Domain.Entities.Notification>> GetUnreadAsync(CancellationToken ct = default);
    Task MarkReadAsync(int notificationId, CancellationToken ct = default);
}
