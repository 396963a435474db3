using System.Collections.Concurrent;
using SmartMail.Domain;

namespace SmartMail.Mcp;

/// <summary>
/// A planned bulk action, as batch.preview showed it; Id is issued by the store.
/// </summary>
public record BatchPreview(
    string Id,
    BatchOperationType Operation,
    int[] MessageIds,
    int? TargetFolderId,
    string Description,
    bool RequiresConfirmation,
    bool WillSendEmails,
    bool WillDeletePermanently);

/// <summary>
/// Keeps previews in memory until they are executed, cancelled or expire, so batch.execute can
/// only carry out a plan that was shown first, and only once.
/// </summary>
public sealed class BatchPreviewStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, (BatchPreview Preview, DateTime ExpiresAt)> _previews = new();

    /// <summary>Stores the preview under a new id and returns that id.</summary>
    public string Store(BatchPreview preview)
    {
        var id = Guid.NewGuid().ToString("N");
        _previews[id] = (preview with { Id = id }, DateTime.UtcNow + Lifetime);
        return id;
    }

    /// <summary>Null for an unknown, removed or expired id.</summary>
    public BatchPreview? Get(string id)
    {
        if (!_previews.TryGetValue(id, out var entry)) return null;
        if (entry.ExpiresAt > DateTime.UtcNow) return entry.Preview;
        _previews.TryRemove(id, out _);
        return null;
    }

    public void Remove(string id) => _previews.TryRemove(id, out _);
}
