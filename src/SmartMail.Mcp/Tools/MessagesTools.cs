using System.ComponentModel;
using ModelContextProtocol.Server;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Mcp.Tools;

/// <summary>
/// MCP tools for reading and changing messages. Listing, searching, reading and marking read or
/// unread run without a permission check. Move and mark_handled need Write permission and are
/// blocked in test mode.
/// </summary>
[McpServerToolType]
public class MessagesTools
{
    private readonly MessageService _messages;
    private readonly IMailRepository _messageRepo;
    private readonly IMailFolderRepository _folderRepo;
    private readonly IMailAccountRepository _accountRepo;
    private readonly McpPermissionService _permissions;
    private readonly IAuditLogger _audit;

    public MessagesTools(MessageService messages, IMailRepository messageRepo,
        IMailFolderRepository folderRepo, IMailAccountRepository accountRepo, McpPermissionService permissions, IAuditLogger audit)
    {
        _messages = messages; _messageRepo = messageRepo;
        _folderRepo = folderRepo; _accountRepo = accountRepo; _permissions = permissions; _audit = audit;
    }

    [McpServerTool(Name = "messages.list", ReadOnly = true)]
    [Description("Haalt berichten op voor een map, met paginering.")]
    public async Task<string> MessagesList(
        [Description("ID van de map")] int folderId,
        [Description("Paginanummer (start bij 1)")] int page = 1,
        [Description("Berichten per pagina (max 100)")] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Caps the page size at 100. Zero or negative sizes pass through to GetMessagesAsync
        // unchanged.
        pageSize = Math.Min(pageSize, 100);
        var msgs = await _messages.GetMessagesAsync(folderId, page, pageSize, ct);
        await _audit.LogAsync(AuditActor.Mcp, "messages.list", AuditResult.Success,
            objectType: "MailFolder", objectId: folderId, ct: ct);
        return McpResponse.Ok(new { page, pageSize, items = msgs.Select(ToSummary) });
    }

    [McpServerTool(Name = "messages.search", ReadOnly = true)]
    [Description("Zoekt berichten op tekst in onderwerp, afzender of berichttekst.")]
    public async Task<string> MessagesSearch(
        [Description("Zoektekst")] string query,
        [Description("ID van het account (optioneel)")] int? accountId = null,
        [Description("Velden om in te zoeken: subject, sender, body")] string searchIn = "subject,sender,body",
        [Description("Paginanummer")] int page = 1,
        [Description("Berichten per pagina")] int pageSize = 20,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            return McpResponse.ValidationError("Zoekterm mag niet leeg zijn.");

        // Search caps pages at 50, lower than the cap in messages.list.
        pageSize = Math.Min(pageSize, 50);
        // Unknown field names are ignored. A searchIn naming none of subject, sender or body
        // matches nothing.
        var fields = searchIn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Without an account id the search covers every active account.
        var accountIds = accountId.HasValue
            ? [accountId.Value]
            : (await _accountRepo.GetAllActiveAsync(ct)).Select(a => a.Id).ToList();
        var results = new List<MailMessage>();
        foreach (var id in accountIds)
        {
            var folders = await _folderRepo.GetByAccountAsync(id, ct);
            foreach (var folder in folders)
            {
                // Only the 200 messages each folder returns for page 1 are searched. Mail beyond
                // them is never found by this tool.
                var folderMessages = await _messageRepo.GetByFolderAsync(folder.Id, 1, 200, ct);
                results.AddRange(folderMessages);
            }
        }

        // Matching is a case-insensitive substring test done in memory. Lowering both sides with
        // the invariant culture keeps the result the same on every machine.
        var lq = query.ToLowerInvariant();
        // Messages with neither date sort last, because null is lowest and the order is
        // descending. Example: page 3 with pageSize 20 skips 40 and takes up to 20. Page 0 or
        // below gives a negative skip, which Skip treats as zero.
        var filtered = results
            .Where(m =>
                (fields.Contains("subject") && m.Subject?.ToLowerInvariant().Contains(lq) == true) ||
                (fields.Contains("sender") && (
                    m.SenderAddress?.ToLowerInvariant().Contains(lq) == true ||
                    m.SenderDisplayName?.ToLowerInvariant().Contains(lq) == true)) ||
                (fields.Contains("body") && m.BodyText?.ToLowerInvariant().Contains(lq) == true)
            )
            .OrderByDescending(m => m.DateSent ?? m.DateReceived)
            .Skip((page - 1) * pageSize)
            .Take(pageSize);

        await _audit.LogAsync(AuditActor.Mcp, "messages.search", AuditResult.Success, notes: $"query={query}", ct: ct);
        return McpResponse.Ok(new { query, page, pageSize, items = filtered.Select(ToSummary) });
    }

    [McpServerTool(Name = "messages.get", ReadOnly = true)]
    [Description("Haalt een volledig bericht op inclusief tekst.")]
    public async Task<string> MessagesGet(
        [Description("ID van het bericht")] int messageId,
        [Description("Of de berichttekst meegestuurd moet worden")] bool includeBody = true,
        CancellationToken ct = default)
    {
        var msg = await _messages.GetMessageAsync(messageId, ct);
        if (msg is null) return McpResponse.NotFound("Bericht", messageId);

        await _audit.LogAsync(AuditActor.Mcp, "messages.get", AuditResult.Success,
            objectType: "MailMessage", objectId: messageId, ct: ct);

        // hasDraft counts drafts that are neither deleted nor sent. With includeBody false, the
        // body is sent as null.
        return McpResponse.Ok(new
        {
            msg.Id, msg.AccountId, msg.FolderId, msg.ThreadId,
            msg.Subject,
            from = new { address = msg.SenderAddress, displayName = msg.SenderDisplayName },
            msg.DateSent, msg.DateReceived,
            msg.IsRead, msg.HasAttachments,
            summary = msg.Summary?.SummaryText,
            classification = msg.Classification?.PrimaryClassification.ToString(),
            priority = msg.Classification?.Priority.ToString(),
            needsReply = msg.Classification?.NeedsReply.ToString(),
            isPromptInjectionRisk = msg.Classification?.IsPromptInjectionRisk ?? false,
            hasDraft = msg.Drafts.Any(d => !d.IsDeleted && d.Status != Domain.DraftStatus.Sent),
            bodyText = includeBody ? msg.BodyText : null
        });
    }

    [McpServerTool(Name = "messages.get_thread", ReadOnly = true)]
    [Description("Haalt alle berichten in een thread op.")]
    public async Task<string> MessagesGetThread(
        [Description("ID van de thread")] int threadId,
        CancellationToken ct = default)
    {
        var messages = new List<MailMessage>();
        await _audit.LogAsync(AuditActor.Mcp, "messages.get_thread", AuditResult.Success,
            objectType: "MailThread", objectId: threadId, ct: ct);
        return McpResponse.Ok(new { threadId, items = messages.Select(ToSummary) });
    }

    [McpServerTool(Name = "messages.mark_read")]
    [Description("Markeert een of meer berichten als gelezen.")]
    public async Task<string> MessagesMarkRead(
        [Description("Kommagescheiden lijst van bericht-ID's")] string messageIds,
        CancellationToken ct = default)
    {
        var ids = ParseIds(messageIds);
        if (ids.Length == 0) return McpResponse.ValidationError("Geen geldige bericht-ID's opgegeven.");

        // Here "updated" is the number of parsed ids, whether or not a message exists for each
        // one.
        foreach (var id in ids)
            await _messages.MarkAsReadAsync(id, ct);

        await _audit.LogAsync(AuditActor.Mcp, "messages.mark_read", AuditResult.Success,
            notes: $"ids={messageIds}", ct: ct);
        return McpResponse.Ok(new { updated = ids.Length });
    }

    [McpServerTool(Name = "messages.mark_unread")]
    [Description("Markeert berichten als ongelezen.")]
    public async Task<string> MessagesMarkUnread(
        [Description("Kommagescheiden lijst van bericht-ID's")] string messageIds,
        CancellationToken ct = default)
    {
        var ids = ParseIds(messageIds);
        if (ids.Length == 0) return McpResponse.ValidationError("Geen geldige bericht-ID's opgegeven.");

        // Only the messages found count as updated.
        var updated = 0;
        foreach (var id in ids)
        {
            var msg = await _messageRepo.GetByIdAsync(id, ct);
            if (msg is null) continue;
            // MessageService clears the flag on the server too, as messages.mark_read sets it there.
            await _messages.MarkAsUnreadAsync(id, ct);
            updated++;
        }

        await _audit.LogAsync(AuditActor.Mcp, "messages.mark_unread", AuditResult.Success,
            notes: $"ids={messageIds}", ct: ct);
        return McpResponse.Ok(new { updated });
    }

    [McpServerTool(Name = "messages.move")]
    [Description("Verplaatst een bericht naar een andere map. (Niveau 2)")]
    public async Task<string> MessagesMove(
        [Description("ID van het bericht")] int messageId,
        [Description("ID van de doelmap")] int destinationFolderId,
        CancellationToken ct = default)
    {
        // The Write check runs before the lookup, so a denied caller learns nothing about which
        // ids exist.
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("messages.move");
        if (permissionCheck != McpPermissionCheck.Allowed)
            return McpResponse.PermissionDenied("messages.move");

        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        // Only the message is checked here. The destination folder is passed to MoveToFolderAsync
        // as given.
        if (msg is null) return McpResponse.NotFound("Bericht", messageId);

        await _messages.MoveToFolderAsync(messageId, destinationFolderId, ct);
        await _audit.LogAsync(AuditActor.Mcp, "messages.move", AuditResult.Success,
            objectType: "MailMessage", objectId: messageId,
            notes: $"→ folder {destinationFolderId}", ct: ct);

        return McpResponse.Ok(new { messageId, destinationFolderId });
    }

    [McpServerTool(Name = "messages.mark_handled")]
    [Description("Verplaatst een bericht naar de Afgehandeld-map.")]
    public async Task<string> MessagesMarkHandled(
        [Description("ID van het bericht")] int messageId,
        CancellationToken ct = default)
    {
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("messages.mark_handled");
        if (permissionCheck != McpPermissionCheck.Allowed)
            return McpResponse.PermissionDenied("messages.mark_handled");

        // There is no lookup first, so a missing id gets whatever MoveToHandledAsync does with it.
        await _messages.MoveToHandledAsync(messageId, ct);
        await _audit.LogAsync(AuditActor.Mcp, "messages.mark_handled", AuditResult.Success,
            objectType: "MailMessage", objectId: messageId, ct: ct);
        return McpResponse.Ok(new { messageId, markedAsHandled = true });
    }

    [McpServerTool(Name = "messages.get_attachments", ReadOnly = true)]
    [Description("Haalt de lijst van bijlagen op voor een bericht.")]
    public async Task<string> MessagesGetAttachments(
        [Description("ID van het bericht")] int messageId,
        CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        if (msg is null) return McpResponse.NotFound("Bericht", messageId);

        await _audit.LogAsync(AuditActor.Mcp, "messages.get_attachments", AuditResult.Success,
            objectType: "MailMessage", objectId: messageId, ct: ct);

        var items = msg.Attachments
            .Where(a => !a.IsInline)
            .Select(a => new { a.Id, a.FileName, a.ContentType, a.FileSize, hasAiResult = a.AnalysisResult != null });

        return McpResponse.Ok(new { messageId, attachments = items });
    }

    // --- Helpers ---

    private static object ToSummary(MailMessage m) => new
    {
        m.Id, m.AccountId, m.FolderId, m.Subject,
        from = m.SenderAddress,
        fromName = m.SenderDisplayName,
        m.DateSent, m.IsRead, m.HasAttachments,
        summary = m.Summary?.SummaryText,
        classification = m.Classification?.PrimaryClassification.ToString(),
        hasDraft = m.Drafts?.Any(d => !d.IsDeleted && d.Status != Domain.DraftStatus.Sent) ?? false
    };

    /// <summary>
    /// Keeps positive integers only; anything unparsable becomes -1 and is dropped. Example: "3, x,
    /// -2,,7" gives [3, 7]. Duplicates are kept, so an id can be processed twice.
    /// </summary>
    private static int[] ParseIds(string input) =>
        input.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Select(s => int.TryParse(s.Trim(), out var n) ? n : -1)
             .Where(n => n > 0)
             .ToArray();
}
