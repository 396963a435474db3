/*
 * Exposes a two-step bulk workflow to MCP clients. batch.preview validates an operation and a list
 * of message IDs, stores the plan in BatchPreviewStore and returns its ID. batch.execute looks
 * that plan up, checks permissions, applies it one message at a time through MessageService, and
 * then discards it. batch.cancel discards a plan without running it. Each preview and execute call
 * is written to the audit log, and the stored preview is the only state carried between the calls.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Mcp.Tools;

[McpServerToolType]
public class BatchTools
{
    private readonly MessageService _messages;
    private readonly BatchPreviewStore _previewStore;
    private readonly McpPermissionService _permissions;
    private readonly IAuditLogger _audit;

    /// <summary>
    /// The comparison is strictly greater than, so a batch of 5 IDs does not need confirmation on
    /// count alone, while a batch of 6 does.
    /// </summary>
    private const int BulkThreshold = 5;

    public BatchTools(
        MessageService messages,
        BatchPreviewStore previewStore,
        McpPermissionService permissions,
        IAuditLogger audit)
    {
        _messages = messages;
        _previewStore = previewStore;
        _permissions = permissions;
        _audit = audit;
    }

    [McpServerTool(Name = "batch.preview")]
    [Description("Bekijkt de gevolgen van een bulkactie voordat die wordt uitgevoerd.")]
    public async Task<string> BatchPreview(
        [Description("Actie: Move, MarkRead, MarkUnread, MarkHandled, MarkSpam")] string operation,
        [Description("Kommagescheiden lijst van bericht-ID's")] string messageIds,
        [Description("ID van de doelmap (alleen voor Move)")] int? targetFolderId = null,
        CancellationToken ct = default)
    {
        // Case is ignored, so "markread" is accepted; an unknown name returns a validation error
        // before anything is stored.
        if (!Enum.TryParse<BatchOperationType>(operation, ignoreCase: true, out var op))
            return McpResponse.ValidationError($"Onbekende operatie '{operation}'.");

        // Entries that are blank, non-numeric, zero or negative are dropped rather than rejected,
        // so "3, x, -2, 7" yields [3, 7].
        var ids = messageIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n : -1)
            .Where(n => n > 0)
            .ToArray();

        // This only fails when no entry survives the filtering, so input with some bad entries
        // still produces a preview for the rest.
        if (ids.Length == 0) return McpResponse.ValidationError("Geen geldige bericht-ID's opgegeven.");

        // Delete and Send always need confirmation, whatever the count.
        var requiresConfirmation = ids.Length > BulkThreshold ||
            op == BatchOperationType.Delete ||
            op == BatchOperationType.Send;

        // For example, Move with IDs [3, 7] and folder 12 gives "Move 2 bericht(en) → map 12"; the
        // folder part appears whenever a folder is given, even for operations that do not use it.
        var description = $"{op} {ids.Length} bericht(en)" +
            (targetFolderId.HasValue ? $" → map {targetFolderId}" : "");

        // The first argument is left empty; clients identify the preview by the ID that Store
        // returns.
        var preview = new BatchPreview(
            string.Empty,
            op,
            ids,
            targetFolderId,
            description,
            requiresConfirmation,
            WillSendEmails: op == BatchOperationType.Send,
            WillDeletePermanently: op == BatchOperationType.Delete);

        var previewId = _previewStore.Store(preview);

        await _audit.LogAsync(AuditActor.Mcp, "batch.preview", AuditResult.Success, RiskLevel.Low,
            notes: description, ct: ct);

        return McpResponse.Ok(new
        {
            previewId,
            messageCount = ids.Length,
            operation = op.ToString(),
            description,
            requiresConfirmation,
            willSendEmails = preview.WillSendEmails,
            willDeletePermanently = preview.WillDeletePermanently
        });
    }

    [McpServerTool(Name = "batch.execute")]
    [Description("Voert een eerder bekeken bulkactie uit.")]
    public async Task<string> BatchExecute(
        [Description("Preview-ID (van batch.preview)")] string previewId,
        CancellationToken ct = default)
    {
        var preview = _previewStore.Get(previewId);
        if (preview is null) return McpResponse.Error("NotFound", $"Preview '{previewId}' niet gevonden of verlopen.", false);

        // A preview flagged as needing confirmation requires the Destructive level, otherwise
        // Write is enough, so a 6-message MarkRead needs more permission than a 5-message one.
        var requiredLevel = preview.RequiresConfirmation ? McpPermissionLevel.Destructive : McpPermissionLevel.Write;
        var permissionCheck = await _permissions.CheckAsync(requiredLevel, ct);
        // Only these two results stop the call, and both return before Remove, so a denied preview
        // can still be executed later.
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("batch.execute");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("batch.execute");

        var executed = 0;
        // Each message is handled on its own, so a failure on one message does not stop the rest
        // of the batch.
        foreach (var id in preview.MessageIds)
        {
            try
            {
                // Operations with no matching case (Delete, Send), and Move without a target
                // folder, do nothing and do not count as executed.
                switch (preview.Operation)
                {
                    case BatchOperationType.Move when preview.TargetFolderId.HasValue:
                        await _messages.MoveToFolderAsync(id, preview.TargetFolderId.Value, ct);
                        break;
                    case BatchOperationType.MarkRead:
                        await _messages.MarkAsReadAsync(id, ct);
                        break;
                    case BatchOperationType.MarkUnread:
                        await _messages.MarkAsUnreadAsync(id, ct);
                        break;
                    case BatchOperationType.MarkHandled:
                        await _messages.MoveToHandledAsync(id, ct);
                        break;
                    case BatchOperationType.MarkSpam:
                        await _messages.MoveToSpamAsync(id, ct);
                        break;
                    default:
                        continue;
                }
                // Reached only when the operation's call completed; a message whose call throws is
                // skipped by the empty catch and not counted.
                executed++;
            }
            catch { }
        }

        // Removing the preview after the loop makes it usable once; a second execute with the same
        // ID gets NotFound.
        _previewStore.Remove(previewId);

        // The result is logged as Success even when some messages failed, with notes such as
        // "MarkRead 4/6" giving executed against total.
        await _audit.LogAsync(AuditActor.Mcp, "batch.execute", AuditResult.Success,
            preview.RequiresConfirmation ? RiskLevel.High : RiskLevel.Medium,
            notes: $"{preview.Operation} {executed}/{preview.MessageIds.Length}", ct: ct);

        return McpResponse.Ok(new { previewId, operation = preview.Operation.ToString(), executed, total = preview.MessageIds.Length });
    }

    [McpServerTool(Name = "batch.cancel")]
    [Description("Annuleert een bulkactie-preview.")]
    public Task<string> BatchCancel(
        [Description("Preview-ID")] string previewId,
        CancellationToken ct = default)
    {
        // The response reports cancelled regardless of whether the ID existed in the store.
        _previewStore.Remove(previewId);
        return Task.FromResult(McpResponse.Ok(new { previewId, cancelled = true }));
    }
}
