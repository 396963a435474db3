/*
 * Sends mail and manages drafts for an account, keeping local Draft records and their copies in
 * the IMAP Drafts folder in step. SendAsync refuses to send in test mode, builds a
 * SendMessageRequest and sends it over SMTP. After a successful send of a reply, it tries to move
 * the original to the handled folder, runs correction detection on an AI draft, and marks that
 * draft Sent. SaveDraftAsync and DeleteDraftAsync delete any recorded IMAP copy before appending a
 * new one or removing the record, and store the new copy's UID and UidValidity on the draft. IMAP
 * errors in these draft helpers are logged as warnings rather than rethrown, so the local record
 * is still saved.
 */
using Microsoft.Extensions.Logging;
using SmartMail.Application.Exceptions;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using System.Text.Json;

namespace SmartMail.Application.Services;

public class ComposeService
{
    private readonly ISmtpService _smtpService;
    private readonly IImapService _imapService;
    private readonly IDraftRepository _draftRepo;
    private readonly IMailRepository _messageRepo;
    private readonly IMailFolderRepository _folderRepo;
    private readonly IMailAccountRepository _accountRepo;
    private readonly ApplicationSettingsService _settingsService;
    /// <summary>
    /// Checked for null in SendAsync; when it is null, correction detection is skipped and the
    /// draft is still marked Sent.
    /// </summary>
    private readonly IDraftCorrectionDetector? _correctionDetector;
    private readonly ILogger<ComposeService> _logger;

    public ComposeService(
        ISmtpService smtpService,
        IImapService imapService,
        IDraftRepository draftRepo,
        IMailRepository messageRepo,
        IMailFolderRepository folderRepo,
        IMailAccountRepository accountRepo,
        ApplicationSettingsService settingsService,
        IDraftCorrectionDetector correctionDetector,
        ILogger<ComposeService> logger)
    {
        _smtpService = smtpService;
        _imapService = imapService;
        _draftRepo = draftRepo;
        _messageRepo = messageRepo;
        _folderRepo = folderRepo;
        _accountRepo = accountRepo;
        _settingsService = settingsService;
        _correctionDetector = correctionDetector;
        _logger = logger;
    }

    public async Task SendAsync(ComposeRequest req, CancellationToken ct = default)
    {
        // Checked before anything is loaded or sent, so in test mode no SMTP call or draft update
        // happens at all.
        if (await _settingsService.IsTestModeAsync(ct))
        {
            throw new TestModeException("Verzenden is geblokkeerd in testmodus.");
        }

        var account = await _accountRepo.GetByIdAsync(req.AccountId, ct)
                      ?? throw new InvalidOperationException($"Account {req.AccountId} niet gevonden.");

        MailMessage? inReplyTo = null;
        if (req.InReplyToMessageId.HasValue)
        {
            // If the replied-to message is not found, inReplyTo stays null and the move to the
            // handled folder is skipped, while the reply itself is still sent.
            inReplyTo = await _messageRepo.GetByIdAsync(req.InReplyToMessageId.Value, ct);
        }

        // For the Signature argument, a null BodyHtml makes the Contains result null, and null ==
        // false is false, so no signature is sent. A null DefaultSignature becomes Contains(""),
        // which is true, so again no signature. Only a non-null HTML body that lacks a non-null
        // signature receives it.
        var sendReq = new SendMessageRequest(
            Account: account,
            FromDisplayName: account.DisplayName,
            To: req.To,
            Cc: req.Cc,
            Bcc: req.Bcc,
            Subject: req.Subject,
            BodyText: req.BodyText,
            BodyHtml: req.BodyHtml,
            // The signature goes on the HTML body, unless that body already holds it, as AI
            // drafts and MCP drafts do.
            Signature: req.BodyHtml?.Contains(account.DefaultSignature ?? string.Empty) == false ? account.DefaultSignature : null,
            InReplyToMessageId: req.InReplyToMessageId,
            AttachmentPaths: req.AttachmentPaths);

        // Capture AI draft BEFORE sending
        Draft? aiDraft = null;
        if (req.InReplyToMessageId.HasValue)
        {
            // Only replies can have an AI draft, found by the replied-to message id. The draft
            // found here is the one later passed to correction detection and marked Sent.
            aiDraft = await _draftRepo.GetActiveForMessageAsync(req.InReplyToMessageId.Value, ct);
        }

        // If the SMTP send throws, the exception propagates and none of the later steps run: the
        // original is not moved and the draft keeps its status.
        await _smtpService.SendAsync(sendReq, ct);

        // Move the original message to 'Afgehandeld' if configured
        if (inReplyTo is not null)
        {
            // A failed move is only logged, so a message that was already delivered is not
            // reported to the caller as a failed send.
            try
            {
                await MoveToHandledAsync(account, inReplyTo, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kon origineel bericht {Id} niet naar Afgehandeld verplaatsen", inReplyTo.Id);
            }
        }

        // Run AI correction detection if this was an AI draft
        if (aiDraft != null && aiDraft.AiProvider != null && _correctionDetector != null
            && !string.IsNullOrWhiteSpace(req.BodyText))
        {
            // Runs only for drafts with an AiProvider and a non-blank plain-text body, since the
            // edited text is compared against that draft. Errors are logged and do not stop the
            // Sent update below.
            try
            {
                await _correctionDetector.DetectAndRecordAsync(aiDraft.Id, req.BodyText, req.AccountId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Correctiedetectie mislukt voor draft {DraftId}", aiDraft.Id);
            }
        }

        // Mark local AI draft as Sent after email delivery succeeded.
        if (aiDraft != null)
        {
            // Set even when correction detection failed or did not apply, because the mail itself
            // has already been delivered.
            aiDraft.Status = DraftStatus.Sent;
            await _draftRepo.UpdateAsync(aiDraft, ct);
        }

        _logger.LogInformation("Bericht verzonden naar {To}", string.Join(", ", req.To));
    }

    /// <summary>
    /// If existingDraftId is given but no such draft exists, execution falls through and a new
    /// draft is created instead.
    /// </summary>
    public async Task<Draft> SaveDraftAsync(ComposeRequest req, int? existingDraftId = null, CancellationToken ct = default)
    {
        var account = await _accountRepo.GetByIdAsync(req.AccountId, ct)
                      ?? throw new InvalidOperationException($"Account {req.AccountId} niet gevonden.");

        // Update existing draft
        if (existingDraftId.HasValue)
        {
            var existing = await _draftRepo.GetByIdAsync(existingDraftId.Value, ct);
            if (existing is not null)
            {
                // Delete old IMAP draft
                await DeleteImapDraftAsync(account, existing, ct);

                // AccountId and OriginalMessageId are kept from the existing draft. Only the
                // content fields are overwritten, and the status becomes UserModified.
                existing.Subject = req.Subject;
                // Stored as JSON string lists. AppendImapDraftAsync reads To and Cc back as
                // List<string>; Bcc is kept locally but is not part of the IMAP copy.
                existing.ToAddressesJson = JsonSerializer.Serialize(req.To);
                existing.CcAddressesJson = JsonSerializer.Serialize(req.Cc);
                existing.BccAddressesJson = JsonSerializer.Serialize(req.Bcc);
                existing.BodyText = req.BodyText;
                existing.BodyHtml = req.BodyHtml;
                existing.Status = DraftStatus.UserModified;

                // Append new IMAP draft
                await AppendImapDraftAsync(account, existing, ct);

                // Saved after the append so that any new ImapUid and UidValidity set on the entity
                // are persisted along with the content.
                await _draftRepo.UpdateAsync(existing, ct);
                return existing;
            }
        }

        // New local draft
        var draft = new Draft
        {
            AccountId = req.AccountId,
            OriginalMessageId = req.InReplyToMessageId,
            Subject = req.Subject,
            ToAddressesJson = JsonSerializer.Serialize(req.To),
            CcAddressesJson = JsonSerializer.Serialize(req.Cc),
            BccAddressesJson = JsonSerializer.Serialize(req.Bcc),
            BodyText = req.BodyText,
            BodyHtml = req.BodyHtml,
            Status = DraftStatus.UserModified
        };

        // Added before the IMAP append. A second UpdateAsync then stores whatever IMAP identifiers
        // the append set.
        await _draftRepo.AddAsync(draft, ct);

        // Store in IMAP Drafts folder (saves ImapUid and ImapUidValidity)
        await AppendImapDraftAsync(account, draft, ct);

        // Always save once to persist the IMAP identifiers
        await _draftRepo.UpdateAsync(draft, ct);

        return draft;
    }

    /// <summary>
    /// An unknown id returns silently. If the account is missing, the IMAP cleanup is skipped but
    /// the record is still soft-deleted.
    /// </summary>
    public async Task DeleteDraftAsync(int draftId, CancellationToken ct = default)
    {
        var draft = await _draftRepo.GetByIdAsync(draftId, ct);
        if (draft is null)
        {
            return;
        }

        var account = await _accountRepo.GetByIdAsync(draft.AccountId, ct);
        if (account is not null)
        {
            await DeleteImapDraftAsync(account, draft, ct);
        }

        await _draftRepo.SoftDeleteAsync(draftId, ct);
    }

    // Store an IMAP draft copy in the account's Drafts folder
    private async Task AppendImapDraftAsync(MailAccount account, Draft draft, CancellationToken ct)
    {
        try
        {
            // Without a folder of type Drafts, no IMAP copy is made and the draft's IMAP fields
            // are left as they were.
            var draftsFolder = await GetSpecialFolderAsync(account, FolderType.Drafts, ct);
            if (draftsFolder is null)
                return;

            // The ?? new() fallback covers JSON that deserializes to null, such as the literal
            // "null".
            var toAddrs = JsonSerializer.Deserialize<List<string>>(draft.ToAddressesJson) ?? new();
            var ccAddrs = JsonSerializer.Deserialize<List<string>>(draft.CcAddressesJson) ?? new();

            var imapUid = await _imapService.AppendDraftMessageAsync(
                account, draftsFolder,
                account.DisplayName, account.EmailAddress,
                draft.Subject ?? string.Empty, toAddrs, ccAddrs,
                draft.BodyText, draft.BodyHtml, ct);

            // A null UID from the server leaves the draft's previous IMAP fields unchanged. Under
            // IMAP rules a UID is only meaningful together with the folder's UIDVALIDITY, so both
            // are stored.
            if (imapUid.HasValue)
            {
                draft.ImapUid = imapUid;
                draft.ImapUidValidity = draftsFolder.UidValidity;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kon concept niet in IMAP Drafts opslaan");
        }
    }

    // Delete the IMAP Drafts copy for a local draft
    private async Task DeleteImapDraftAsync(MailAccount account, Draft draft, CancellationToken ct)
    {
        // A draft with no recorded UID has no known server copy, so there is nothing to delete.
        if (!draft.ImapUid.HasValue)
            return;

        try
        {
            var draftsFolder = await GetSpecialFolderAsync(account, FolderType.Drafts, ct);
            if (draftsFolder is not null)
                await _imapService.DeleteDraftAsync(account, draftsFolder, draft.ImapUid.Value, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kon concept UID {Uid} niet uit IMAP verwijderen", draft.ImapUid);
        }
    }

    /// <summary>
    /// Sends first. If SendAsync throws, the draft message is not deleted.
    /// </summary>
    public async Task SendDraftMailMessageAsync(int draftMessageId, ComposeRequest req, CancellationToken ct = default)
    {
        await SendAsync(req, ct);
        await DeleteDraftMailMessageAsync(draftMessageId, ct);
    }

    /// <summary>
    /// Works on synced MailMessage records, not Draft entities. An ImapUid of zero or less is
    /// treated as having no server copy. The folder lookup sits outside the try block, so its
    /// errors propagate and the soft delete does not run.
    /// </summary>
    public async Task DeleteDraftMailMessageAsync(int messageId, CancellationToken ct = default)
    {
        var message = await _messageRepo.GetByIdAsync(messageId, ct);
        if (message is null)
            return;

        var account = await _accountRepo.GetByIdAsync(message.AccountId, ct);
        if (account is not null && message.ImapUid > 0)
        {
            var draftsFolder = await GetSpecialFolderAsync(account, FolderType.Drafts, ct);
            if (draftsFolder is not null)
            {
                try { await _imapService.DeleteDraftAsync(account, draftsFolder, message.ImapUid, ct); }
                catch (Exception ex) { _logger.LogWarning(ex, "Kon concept UID {Uid} niet uit IMAP verwijderen", message.ImapUid); }
            }
        }

        await _messageRepo.SoftDeleteAsync(messageId, ct);
    }

    private async Task MoveToHandledAsync(MailAccount account, MailMessage message, CancellationToken ct)
    {
        // A null or empty HandledFolderPath turns this step off. A path that has no matching local
        // folder also does nothing.
        if (string.IsNullOrEmpty(account.HandledFolderPath))
            return;

        var handled = await _folderRepo.GetByPathAsync(account.Id, account.HandledFolderPath, ct);
        if (handled is null)
            return;

        // The message is moved on the server first. FolderId is updated locally only after that
        // succeeds, so a failed move leaves the local record pointing at the old folder.
        await _imapService.MoveMessageAsync(account, message, handled, ct);
        message.FolderId = handled.Id;
        await _messageRepo.UpdateAsync(message, ct);
    }

    private async Task<MailFolder?> GetSpecialFolderAsync(MailAccount account, FolderType type, CancellationToken ct)
    {
        var folders = await _folderRepo.GetByAccountAsync(account.Id, ct);
        // Returns the first folder of the requested type in the order the repository returns them,
        // or null if none exists.
        return folders.FirstOrDefault(f => f.FolderType == type);
    }
}
