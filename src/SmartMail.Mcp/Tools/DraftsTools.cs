/*
 * Exposes email drafts to MCP clients: listing, reading, creating, updating, deleting and sending
 * them. Each tool that changes something first asks McpPermissionService for a check. drafts.send
 * uses the separate send-mail check instead of the Write level. A denied or test-mode check
 * returns before any repository or compose call. Recipient lists are stored on the draft as JSON
 * arrays and turned back into lists whenever a ComposeRequest is rebuilt from an existing draft.
 * Each successful call writes an audit entry, with risk rising from Low for reads to Medium for
 * writes and High for sending.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Mcp.Tools;

[McpServerToolType]
public class DraftsTools
{
    private readonly IDraftRepository _draftRepo;
    private readonly ComposeService _compose;
    private readonly McpPermissionService _permissions;
    private readonly IAuditLogger _audit;
    private readonly IMailAccountRepository _accountRepo;

    public DraftsTools(
        IDraftRepository draftRepo,
        ComposeService compose,
        McpPermissionService permissions,
        IAuditLogger audit,
        IMailAccountRepository accountRepo)
    {
        _draftRepo = draftRepo;
        _compose = compose;
        _permissions = permissions;
        _audit = audit;
        _accountRepo = accountRepo;
    }

    [McpServerTool(Name = "drafts.list", ReadOnly = true)]
    [Description("Geeft een lijst van concepten voor een account.")]
    public async Task<string> DraftsList(
        [Description("ID van het account")] int accountId,
        [Description("Status filter: Ready, Preparing, UserModified (optioneel)")] string? status = null,
        CancellationToken ct = default)
    {
        // A missing status and an unrecognised one are treated the same: the filter stays null
        // instead of returning an error.
        DraftStatus? statusFilter = (status is not null && Enum.TryParse<DraftStatus>(status, ignoreCase: true, out var parsed))
            ? parsed : null;

        var drafts = await _draftRepo.GetByAccountAsync(accountId, statusFilter, ct);

        await _audit.LogAsync(AuditActor.Mcp, "drafts.list", AuditResult.Success, RiskLevel.Low,
            objectType: "MailAccount", objectId: accountId, ct: ct);

        return McpResponse.Ok(new
        {
            drafts = drafts.Select(d => new
            {
                d.Id, d.AccountId, d.OriginalMessageId, subject = d.Subject,
                status = d.Status.ToString(), confidence = d.ConfidenceScore,
                aiProvider = d.AiProvider, aiModel = d.AiModel, createdAt = d.CreatedAt
            })
        });
    }

    [McpServerTool(Name = "drafts.get", ReadOnly = true)]
    [Description("Haalt een volledig concept op inclusief berichttekst.")]
    public async Task<string> DraftsGet(
        [Description("ID van het concept")] int draftId,
        CancellationToken ct = default)
    {
        var draft = await _draftRepo.GetByIdAsync(draftId, ct);
        if (draft is null) return McpResponse.NotFound("Concept", draftId);

        await _audit.LogAsync(AuditActor.Mcp, "drafts.get", AuditResult.Success, RiskLevel.Low,
            objectType: "Draft", objectId: draftId, ct: ct);

        // JSON that deserializes to null (the literal "null") becomes an empty recipient list.
        var to = JsonSerializer.Deserialize<List<string>>(draft.ToAddressesJson) ?? [];
        return McpResponse.Ok(new
        {
            draft.Id, draft.AccountId, draft.OriginalMessageId, draft.Subject,
            to, bodyText = draft.BodyText, status = draft.Status.ToString(),
            confidence = draft.ConfidenceScore, aiProvider = draft.AiProvider,
            aiModel = draft.AiModel, aiNotes = draft.AiNotes
        });
    }

    [McpServerTool(Name = "drafts.create")]
    [Description("Maakt een nieuw concept aan. De geconfigureerde handtekening van het account wordt automatisch toegevoegd — voeg zelf geen handtekening toe. (Niveau 2)")]
    public async Task<string> DraftsCreate(
        [Description("ID van het account")] int accountId,
        [Description("Ontvangers (kommagescheiden e-mailadressen)")] string to,
        [Description("Onderwerp")] string subject,
        [Description("Berichttekst zonder handtekening")] string bodyText,
        [Description("ID van het originele bericht (voor antwoorden)")] int? inReplyToMessageId = null,
        CancellationToken ct = default)
    {
        // Only TestModeBlocked and RequiresConfirmation stop the call; any other result lets
        // creation continue.
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("drafts.create");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("drafts.create");

        // An unknown account does not stop creation: the signature is simply null and the body is
        // saved as given.
        var account = await _accountRepo.GetByIdAsync(accountId, ct);
        var signature = account?.DefaultSignature;
        string composedText, composedHtml;
        // With a signature, both a plain-text and an HTML body are built; without one, only the
        // plain text is passed and the HTML body is null.
        if (!string.IsNullOrEmpty(signature))
        {
            // The plain-text form appends the signature after a blank line, with its tags removed
            // and its entities decoded, e.g. body "Hi" and signature "<p>Regards</p>" give
            // "Hi\n\nRegards".
            composedText = $"{bodyText}\n\n{System.Net.WebUtility.HtmlDecode(StripHtml(signature))}";
            // Encoding happens before newlines become <br>, so the inserted tags are not escaped
            // while any markup typed in the body is; "a<b\nc" becomes "a&lt;b<br>c".
            var bodyHtml = System.Net.WebUtility.HtmlEncode(bodyText).Replace("\n", "<br>");
            // The signature is inserted as raw HTML after the body, so its own formatting is
            // preserved in the HTML version.
            composedHtml = $"<div style=\"white-space:pre-wrap;\">{bodyHtml}</div><br>{signature}";
        }
        else
        {
            composedText = bodyText;
            composedHtml = null!;
        }

        var toList = to.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var request = new ComposeRequest(accountId, toList, Array.Empty<string>(), Array.Empty<string>(),
            subject, composedText, composedHtml, inReplyToMessageId, null);

        var draft = await _compose.SaveDraftAsync(request, ct: ct);

        // A written draft is audited as Medium risk, like drafts.update and drafts.delete.
        await _audit.LogAsync(AuditActor.Mcp, "drafts.create", AuditResult.Success, RiskLevel.Medium,
            objectType: "Draft", objectId: draft.Id, notes: $"subject={subject}", ct: ct);

        return McpResponse.Ok(new { draft.Id, status = draft.Status.ToString() });
    }

    [McpServerTool(Name = "drafts.update")]
    [Description("Werkt de inhoud van een bestaand concept bij. (Niveau 2)")]
    public async Task<string> DraftsUpdate(
        [Description("ID van het concept")] int draftId,
        [Description("Nieuwe berichttekst")] string bodyText,
        [Description("Nieuw onderwerp (optioneel)")] string? subject = null,
        CancellationToken ct = default)
    {
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("drafts.update");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("drafts.update");

        var draft = await _draftRepo.GetByIdAsync(draftId, ct);
        if (draft is null) return McpResponse.NotFound("Concept", draftId);

        // To and CC come from the stored draft, so an update changes only the text and optionally
        // the subject, never the recipients.
        var to = JsonSerializer.Deserialize<List<string>>(draft.ToAddressesJson) ?? [];
        var cc = JsonSerializer.Deserialize<List<string>>(draft.CcAddressesJson) ?? [];
        // The subject falls back to the stored subject and then to an empty string; no signature
        // is added here, unlike drafts.create, and no HTML body is passed.
        var request = new ComposeRequest(draft.AccountId, to, cc, Array.Empty<string>(),
            subject ?? draft.Subject ?? string.Empty, bodyText, null, draft.OriginalMessageId, null);

        await _compose.SaveDraftAsync(request, draftId, ct);

        await _audit.LogAsync(AuditActor.Mcp, "drafts.update", AuditResult.Success, RiskLevel.Medium,
            objectType: "Draft", objectId: draftId, ct: ct);

        return McpResponse.Ok(new { id = draftId, updated = true });
    }

    [McpServerTool(Name = "drafts.delete")]
    [Description("Verwijdert een concept. (Niveau 2)")]
    public async Task<string> DraftsDelete(
        [Description("ID van het concept")] int draftId,
        CancellationToken ct = default)
    {
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("drafts.delete");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("drafts.delete");

        // Existence is checked first so that a missing draft yields NotFound instead of reaching
        // DeleteDraftAsync.
        var draft = await _draftRepo.GetByIdAsync(draftId, ct);
        if (draft is null) return McpResponse.NotFound("Concept", draftId);

        await _compose.DeleteDraftAsync(draftId, ct);

        await _audit.LogAsync(AuditActor.Mcp, "drafts.delete", AuditResult.Success, RiskLevel.Medium,
            objectType: "Draft", objectId: draftId, ct: ct);

        return McpResponse.Ok(new { id = draftId, deleted = true });
    }

    [McpServerTool(Name = "drafts.send", Destructive = true)]
    [Description("Verzendt een concept. Vereist dat 'MCP mag e-mails versturen' is ingeschakeld in de instellingen. Geblokkeerd in testmodus.")]
    public async Task<string> DraftsSend(
        [Description("ID van het concept")] int draftId,
        CancellationToken ct = default)
    {
        // Sending uses its own check instead of the Write level, so Write permission alone does
        // not allow MCP to send mail.
        var sendCheck = await _permissions.CheckSendMailAsync(ct);
        if (sendCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("drafts.send");
        if (sendCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("drafts.send");

        var draft = await _draftRepo.GetByIdAsync(draftId, ct);
        if (draft is null)
            return McpResponse.NotFound("Concept", draftId);

        var to = JsonSerializer.Deserialize<List<string>>(draft.ToAddressesJson) ?? new();
        var cc = JsonSerializer.Deserialize<List<string>>(draft.CcAddressesJson) ?? new();

        // The request is rebuilt from the stored draft, including its HTML body, and BCC is always
        // empty.
        var request = new ComposeRequest(
            draft.AccountId, to, cc, Array.Empty<string>(),
            draft.Subject ?? string.Empty, draft.BodyText, draft.BodyHtml,
            draft.OriginalMessageId, null);

        // Sending comes before deletion; if SendAsync throws, the draft is not deleted and no
        // audit entry is written, so it can be retried.
        await _compose.SendAsync(request, ct);
        await _compose.DeleteDraftAsync(draftId, ct);

        await _audit.LogAsync(AuditActor.Mcp, "drafts.send", AuditResult.Success, RiskLevel.High,
            objectType: "Draft", objectId: draftId, notes: $"to={string.Join(",", to)}", ct: ct);

        return McpResponse.Ok(new { id = draftId, sent = true });
    }

    private static string StripHtml(string html)
    {
        // Tags become spaces, then &nbsp; becomes a space and one pass halves double spaces, so
        // "<b>A</b>&nbsp;B" turns into "A B" after trimming; other entities are left for the
        // HtmlDecode call in DraftsCreate.
        var noTags = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", " ");
        return noTags.Replace("&nbsp;", " ").Replace("  ", " ").Trim();
    }
}
