/*
 * Reads and changes stored mail messages and mirrors read flags and folder moves to the IMAP
 * server through IImapService. Each change loads the message, finds its account by AccountId, and
 * then calls the server. Flag changes are saved locally before the server call, while moves are
 * saved only after the server call succeeds. Server errors are caught and logged as warnings
 * rather than thrown. Moves to the handled and spam folders look up the folder path on the account
 * and then reuse the general move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Interfaces;
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Services;

public class MessageService
{
    private readonly IMailRepository _messageRepo;
    private readonly IMailFolderRepository _folderRepo;
    private readonly IMailAccountRepository _accountRepo;
    private readonly IImapService _imapService;
    private readonly ILogger<MessageService> _logger;

    public MessageService(
        IMailRepository messageRepo,
        IMailFolderRepository folderRepo,
        IMailAccountRepository accountRepo,
        IImapService imapService,
        ILogger<MessageService> logger)
    {
        _messageRepo = messageRepo;
        _folderRepo = folderRepo;
        _accountRepo = accountRepo;
        _imapService = imapService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<MailMessage>> GetMessagesAsync(int folderId, int page = 1, int pageSize = 50, CancellationToken ct = default)
        => await _messageRepo.GetByFolderAsync(folderId, page, pageSize, ct);

    public async Task<MailMessage?> GetMessageAsync(int id, CancellationToken ct = default)
        => await _messageRepo.GetByIdAsync(id, ct);

    public async Task MarkAsReadAsync(int messageId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        // A missing or already read message returns with no save and no server call, so repeated
        // calls send no duplicate flag updates.
        if (msg == null || msg.IsRead) return;

        msg.IsRead = true;
        await _messageRepo.UpdateAsync(msg, ct);

        // The read state is already saved above, so a server error caught here only logs a warning
        // and the local message stays read. A missing account skips the server call without
        // logging.
        try
        {
            var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
            if (account != null)
                await _imapService.SetFlagsAsync(account, msg.Folder, msg.ImapUid, isRead: true, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IMAP-vlagupdate mislukt voor bericht {Id}", messageId);
        }
    }

    public async Task MarkAsUnreadAsync(int messageId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        // Same as MarkAsReadAsync but for unread: a missing or already unread message does
        // nothing.
        if (msg == null || !msg.IsRead) return;

        msg.IsRead = false;
        await _messageRepo.UpdateAsync(msg, ct);

        try
        {
            var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
            if (account != null)
                await _imapService.SetFlagsAsync(account, msg.Folder, msg.ImapUid, isRead: false, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IMAP-vlagupdate mislukt voor bericht {Id}", messageId);
        }
    }

    public async Task MarkAllAsReadInFolderAsync(int folderId, CancellationToken ct = default)
    {
        // Each unread message is saved and flagged on its own, with its account looked up each
        // time. A server error for one message is logged and the loop goes on. An error from
        // UpdateAsync ends the loop, and the messages before it stay saved.
        var unread = await _messageRepo.GetUnreadByFolderAsync(folderId, ct);
        foreach (var msg in unread)
        {
            msg.IsRead = true;
            await _messageRepo.UpdateAsync(msg, ct);

            try
            {
                var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
                if (account != null)
                    await _imapService.SetFlagsAsync(account, msg.Folder, msg.ImapUid, isRead: true, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "IMAP-vlagupdate mislukt voor bericht {Id} bij alles-gelezen", msg.Id);
            }
        }
    }

    public async Task MoveToFolderAsync(int messageId, int targetFolderId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        if (msg == null) return;

        // A missing message or target folder ends the call before any server contact.
        var target = await _folderRepo.GetByIdAsync(targetFolderId, ct);
        if (target == null) return;

        var moved = false;
        try
        {
            var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
            if (account != null)
                moved = await _imapService.MoveMessageAsync(account, msg, target, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "IMAP-verplaatsing mislukt voor bericht {Id}", messageId);
        }

        // The local folder changes only after the server moved the message. A failed move (logged)
        // or a missing account leaves the message where the server has it, so later flag updates
        // and syncs still find it.
        if (!moved) return;
        msg.FolderId = targetFolderId;
        await _messageRepo.UpdateAsync(msg, ct);
    }

    public async Task MoveToHandledAsync(int messageId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        if (msg == null) return;

        var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
        if (account == null) return;

        // An empty or null HandledFolderPath, or a path with no stored folder for this account,
        // falls through to the warning. A missing message or account returns without logging.
        if (!string.IsNullOrEmpty(account.HandledFolderPath))
        {
            var handled = await _folderRepo.GetByPathAsync(account.Id, account.HandledFolderPath, ct);
            if (handled != null)
            {
                // MoveToFolderAsync loads the message again by id and keeps the server-first rule,
                // so the message can still stay in place if the server move fails.
                await MoveToFolderAsync(messageId, handled.Id, ct);
                return;
            }
        }

        _logger.LogWarning("Geen Afgehandeld-map gevonden voor account {AccountId}", account.Id);
    }

    public async Task MoveToSpamAsync(int messageId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        if (msg == null) return;

        var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
        if (account == null) return;

        if (!string.IsNullOrEmpty(account.SpamFolderPath))
        {
            var spam = await _folderRepo.GetByPathAsync(account.Id, account.SpamFolderPath, ct);
            if (spam != null)
            {
                await MoveToFolderAsync(messageId, spam.Id, ct);
                return;
            }
        }

        _logger.LogWarning("Geen Spam-map gevonden voor account {AccountId}", account.Id);
    }

    public async Task<IReadOnlyList<MailMessage>> GetCombinedInboxAsync(
        IReadOnlyList<int> accountIds, int page = 1, int pageSize = 50, CancellationToken ct = default)
    {
        var all = new List<MailMessage>();

        foreach (var accountId in accountIds)
        {
            var account = await _accountRepo.GetByIdAsync(accountId, ct);
            if (account == null) continue;

            var folders = await _folderRepo.GetByAccountAsync(accountId, ct);
            // Only the first folder with FolderType Inbox is used. Accounts that are missing or
            // have no inbox are skipped.
            var inbox = folders.FirstOrDefault(f => f.FolderType == Domain.FolderType.Inbox);
            if (inbox == null) continue;

            // Each inbox supplies its first page*pageSize messages, in the order the repository
            // returns them, so the merged list holds enough to fill the requested page. For page 3
            // and pageSize 50, each account gives up to 150 messages; the merge is sorted, 100 are
            // skipped and 50 are returned.
            var messages = await _messageRepo.GetByFolderAsync(inbox.Id, 1, page * pageSize, ct);
            all.AddRange(messages);
        }

        // Sorts newest first by DateSent, then DateReceived, then CreatedAt, using the next date
        // whenever one is null. An account id listed twice adds its inbox twice.
        return all
            .OrderByDescending(m => m.DateSent ?? m.DateReceived ?? m.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();
    }

    public async Task<int> GetUnreadCountAsync(int accountId, CancellationToken ct = default)
        => await _messageRepo.CountUnreadAsync(accountId, ct);
}
