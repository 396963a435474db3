/*
 * Manages trusted and blocked sender lists through ISpamRepository and can create such an entry
 * from a stored message. The add methods wrap the value in a TrustedSender or BlockedSender and
 * log it, while the remove and list calls pass straight to the repository. The from-message
 * methods read a message's sender address and account, then add an address entry (never a domain)
 * scoped to that account. For blocking, they also hand the message to the shared MessageService,
 * which moves it into the account's spam folder.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SmartMail.Domain.Interfaces;
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Services;

public class SpamService
{
    private readonly ISpamRepository _spamRepo;
    private readonly IMailRepository _messageRepo;
    private readonly IMailFolderRepository _folderRepo;
    private readonly IMailAccountRepository _accountRepo;
    /// <summary>
    /// Used only for the spam move, so the message moves on the server first, the same way a user
    /// move does.
    /// </summary>
    private readonly MessageService _messageService;
    private readonly ILogger<SpamService> _logger;

    public SpamService(
        ISpamRepository spamRepo,
        IMailRepository messageRepo,
        IMailFolderRepository folderRepo,
        IMailAccountRepository accountRepo,
        MessageService messageService,
        ILogger<SpamService> logger)
    {
        _spamRepo = spamRepo;
        _messageRepo = messageRepo;
        _folderRepo = folderRepo;
        _accountRepo = accountRepo;
        _messageService = messageService;
        _logger = logger;
    }

    public Task<IReadOnlyList<TrustedSender>> GetTrustedSendersAsync(int? accountId = null, CancellationToken ct = default)
        => _spamRepo.GetTrustedSendersAsync(accountId, ct);

    public Task<IReadOnlyList<BlockedSender>> GetBlockedSendersAsync(int? accountId = null, CancellationToken ct = default)
        => _spamRepo.GetBlockedSendersAsync(accountId, ct);

    public async Task AddTrustedAsync(string value, bool isDomain, int? accountId, CancellationToken ct = default)
    {
        await _spamRepo.AddTrustedAsync(new TrustedSender { Value = value, IsDomain = isDomain, AccountId = accountId }, ct);
        _logger.LogInformation("Vertrouwde afzender toegevoegd: {Value}", value);
    }

    public async Task AddBlockedAsync(string value, bool isDomain, int? accountId, CancellationToken ct = default)
    {
        await _spamRepo.AddBlockedAsync(new BlockedSender { Value = value, IsDomain = isDomain, AccountId = accountId }, ct);
        _logger.LogInformation("Geblokkeerde afzender toegevoegd: {Value}", value);
    }

    public Task RemoveTrustedAsync(int id, CancellationToken ct = default)
        => _spamRepo.RemoveTrustedAsync(id, ct);

    public Task RemoveBlockedAsync(int id, CancellationToken ct = default)
        => _spamRepo.RemoveBlockedAsync(id, ct);

    public async Task MarkAsTrustedFromMessageAsync(int messageId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        // A missing message, or one without a sender address, adds nothing.
        if (msg?.SenderAddress == null) return;
        await AddTrustedAsync(msg.SenderAddress, isDomain: false, accountId: msg.AccountId, ct);
    }

    public async Task MarkAsBlockedFromMessageAsync(int messageId, CancellationToken ct = default)
    {
        var msg = await _messageRepo.GetByIdAsync(messageId, ct);
        if (msg?.SenderAddress == null) return;
        // The blocked entry is saved before any account or folder lookup, so it stays even when
        // the move below is skipped.
        await AddBlockedAsync(msg.SenderAddress, isDomain: false, accountId: msg.AccountId, ct);

        var account = await _accountRepo.GetByIdAsync(msg.AccountId, ct);
        // Only a null SpamFolderPath skips the move here, so an empty path is still looked up.
        // MessageService.MoveToSpamAsync skips empty paths as well.
        if (account?.SpamFolderPath != null)
        {
            var spamFolder = await _folderRepo.GetByPathAsync(msg.AccountId, account.SpamFolderPath, ct);
            if (spamFolder != null)
            {
                // MessageService moves it on the server too, so later syncs and flag updates find
                // it in the spam folder.
                await _messageService.MoveToFolderAsync(messageId, spamFolder.Id, ct);
                _logger.LogInformation("Bericht {Id} van geblokkeerde afzender naar Spam verplaatst", messageId);
            }
        }
    }
}
