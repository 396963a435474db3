/*
 * Persists notifications and reads them back newest first, either only the unread ones or a capped
 * recent list. Adding a notification and marking one read each save immediately.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Persistence.Repositories;

public class NotificationRepository(MailDbContext db) : INotificationRepository
{
    public async Task AddAsync(Notification notification, CancellationToken ct = default)
    {
        db.Notifications.Add(notification);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<Notification>> GetUnreadAsync(CancellationToken ct = default)
        => await db.Notifications.Where(n => !n.IsRead).OrderByDescending(n => n.CreatedAt).ToListAsync(ct);

    public async Task MarkReadAsync(int id, CancellationToken ct = default)
    {
        var notification = await db.Notifications.FindAsync([id], ct);
        // A missing id is ignored, and marking an already-read notification again changes nothing.
        if (notification == null) return;
        notification.IsRead = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Id breaks ties between equal CreatedAt values, so the order is stable and so is the set of
    /// rows that Take keeps. The limit defaults to 50.
    /// </summary>
    public async Task<IReadOnlyList<Notification>> GetRecentAsync(int limit = 50, CancellationToken ct = default)
        => await db.Notifications.OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id)
            .Take(limit).ToListAsync(ct);
}
