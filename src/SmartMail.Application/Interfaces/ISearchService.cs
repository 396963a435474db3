// src/SmartMail.Application/Interfaces/ISearchService.cs
namespace SmartMail.Application.Interfaces;

/// <summary>
/// Abstraction over search backends.
/// </summary>
public interface ISearchService
{
    Task<IReadOnlyList<SearchResultItem>> SearchAsync(MessageSearchQuery query, CancellationToken ct = default);
    /// <summary>
    /// Rebuilds the whole index from scratch, which can take long for large mailboxes; honour
    /// cancellation.
    /// </summary>
    Task RebuildIndexAsync(CancellationToken ct = default);
}

/// <summary>
/// A null AccountId searches every account.
/// </summary>
public record MessageSearchQuery(string Text, int? AccountId = null, int Limit = 50);

public record SearchResultItem(
    int MessageId,
    int AccountId,
    int FolderId,
    string? Subject,
    string? SenderAddress,
    string? SenderDisplayName,
    DateTime? DateSent,
    string? Snippet);
