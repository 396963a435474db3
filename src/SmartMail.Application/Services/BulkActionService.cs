using Microsoft.Extensions.Logging;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Application.Services;

/// <summary>
/// Applies read/move actions to multiple messages at once.
/// </summary>
public class BulkActionService
{
    private readonly IMailRepository _mailRepo;
    private readonly MessageService _messageService;
    private readonly ILogger<BulkActionService> _logger;

    public BulkActionService(IMailRepository mailRepo, MessageService messageService,
        ILogger<BulkActionService> logger)
    {
        _mailRepo = mailRepo;
        _messageService = messageService;
        _logger = logger;
    }

    /// <summary>
    /// Marks all listed messages as read.
    /// </summary>
    public async Task MarkReadAsync(IEnumerable<int> messageIds, CancellationToken ct = default)
    {
        // Each message is handled on its own, so one failure is logged and skipped while the
        // others still get processed. The caller is not told which messages failed.
        foreach (int id in messageIds)
        {
            try
            { await _messageService.MarkAsReadAsync(id, ct); }
            catch (Exception ex)
            { _logger.LogWarning(ex, "Bulk markeren mislukt voor bericht {Id}", id); }
        }
    }

    /// <summary>
    /// Moves all listed messages to the given folder.
    /// </summary>
    public async Task MoveToFolderAsync(IEnumerable<int> messageIds, int targetFolderId,
        CancellationToken ct = default)
    {
        // A failed move for one message is logged and does not stop the remaining moves.
        foreach (int id in messageIds)
        {
            try
            { await _messageService.MoveToFolderAsync(id, targetFolderId, ct); }
            catch (Exception ex)
            { _logger.LogWarning(ex, "Bulk verplaatsen mislukt voor bericht {Id}", id); }
        }
    }

    /// <summary>
    /// Moves all listed messages to the Afgehandeld (Handled) folder.
    /// </summary>
    public async Task MoveToHandledAsync(IEnumerable<int> messageIds, CancellationToken ct = default)
    {
        // Errors are logged for each message, so the bulk action still completes for the others.
        foreach (int id in messageIds)
        {
            try
            { await _messageService.MoveToHandledAsync(id, ct); }
            catch (Exception ex)
            { _logger.LogWarning(ex, "Bulk naar Afgehandeld mislukt voor bericht {Id}", id); }
        }
    }

    /// <summary>
    /// Moves all listed messages to the Spam folder.
    /// </summary>
    public async Task MoveToSpamAsync(IEnumerable<int> messageIds, CancellationToken ct = default)
    {
        // A failure on one message is logged and the loop continues with the next.
        foreach (int id in messageIds)
        {
            try
            { await _messageService.MoveToSpamAsync(id, ct); }
            catch (Exception ex)
            { _logger.LogWarning(ex, "Bulk naar Spam mislukt voor bericht {Id}", id); }
        }
    }

    /// <summary>
    /// Returns the number of messages in a folder (for confirmation dialogs).
    /// </summary>
    public async Task<int> CountAsync(int folderId, CancellationToken ct = default)
    {
        // Requests page 1 with int.MaxValue as the page size so the whole folder comes back in one
        // call. Every message is loaded just to be counted.
        var msgs = await _mailRepo.GetByFolderAsync(folderId, 1, int.MaxValue, ct);
        return msgs.Count;
    }
}
