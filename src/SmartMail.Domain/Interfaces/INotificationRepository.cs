/*
 * Adds notifications, lists unread or recent ones, and marks a single notification read by id.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface INotificationRepository
{
    Task AddAsync(Notification notification, CancellationToken ct = default);
    Task<IReadOnlyList<Notification>> GetUnreadAsync(CancellationToken ct = default);
    Task MarkReadAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<Notification>> GetRecentAsync(int limit = 50, CancellationToken ct = default);
}
