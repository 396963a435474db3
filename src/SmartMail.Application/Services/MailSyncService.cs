/*
 * Synchronises one mail account from an IMAP server into local storage. SyncAccountAsync loads the
 * account, reconciles the server's folder list with the stored folders, then walks the stored
 * folders that have sync enabled and fetches messages above each folder's LastSeenUid. Each new
 * message is mapped to an entity and saved. Inbox messages also get AI jobs queued for
 * classification, summary and, when they have attachments, attachment analysis. LastSeenUid
 * carries state between runs: it moves up to the highest UID seen, and it is reset to 0 when
 * UIDVALIDITY changes, so the next fetch starts over. Errors are logged and swallowed, both per
 * account and per folder.
 */
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace SmartMail.Application.Services;

/// <summary>
/// Orchestreert volledige synchronisatie van een mailaccount:
/// mappenlijst bijwerken, nieuwe berichten ophalen, opslaan, AI-jobs inplannen.
/// </summary>
public class MailSyncService
{
    private readonly IImapService _imapService;
    private readonly IMailAccountRepository _accountRepository;
    private readonly IMailFolderRepository _folderRepository;
    private readonly IMailRepository _messageRepository;
    private readonly IAiJobQueue _aiJobQueue;
    private readonly ILogger<MailSyncService> _logger;

    public MailSyncService(
        IImapService imapService,
        IMailAccountRepository accountRepository,
        IMailFolderRepository folderRepository,
        IMailRepository messageRepository,
        IAiJobQueue aiJobQueue,
        ILogger<MailSyncService> logger)
    {
        _imapService = imapService;
        _accountRepository = accountRepository;
        _folderRepository = folderRepository;
        _messageRepository = messageRepository;
        _aiJobQueue = aiJobQueue;
        _logger = logger;
    }

    /// <summary>
    /// Voert synchronisatie uit voor alle mappen van een account.
    /// </summary>
    public async Task SyncAccountAsync(int accountId, CancellationToken ct = default)
    {
        // A missing account is only logged and the method returns normally, so a caller cannot
        // tell it apart from a finished sync.
        var account = await _accountRepository.GetByIdAsync(accountId, ct);
        if (account is null)
        {
            _logger.LogWarning("Account {AccountId} niet gevonden voor synchronisatie", accountId);
            return;
        }

        _logger.LogInformation("Synchronisatie gestart voor account {AccountId} ({Email})",
            accountId,
            account.EmailAddress);

        // Any exception from the folder list or the folder loop ends this account's run and is
        // logged, not rethrown. This includes cancellation exceptions.
        try
        {
            // 1. Mappenlijst bijwerken
            var serverFolders = await _imapService.GetFoldersAsync(account, ct);
            // The folder list is reconciled before stored folders are read back, so folders just
            // found on the server, with their computed IsSyncEnabled, take part in the loop below.
            await SyncFolderListAsync(account, serverFolders, ct);

            // 2. Nieuwe berichten ophalen per map
            var folders = (await _folderRepository.GetByAccountAsync(accountId, ct))
                .Where(f => f.IsSyncEnabled)
                .ToList();

            // Folders run one after another. A cancel request stops before the next folder, while
            // a failure inside one folder is caught in SyncFolderAsync and does not stop the rest.
            foreach (var folder in folders)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                await SyncFolderAsync(account, folder, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Fout bij synchronisatie van account {AccountId}",
                accountId);
        }
    }

    /// <summary>
    /// Matches each server folder to a stored one by account id and path. Unknown paths become new
    /// folders, known ones are updated and saved only if a field differed. Stored folders that the
    /// server no longer lists are left as they are.
    /// </summary>
    private async Task SyncFolderListAsync(
        MailAccount account,
        IReadOnlyList<FolderInfo> serverFolders,
        CancellationToken ct)
    {
        foreach (var serverFolder in serverFolders)
        {
            var existing = await _folderRepository.GetByPathAsync(account.Id, serverFolder.Path, ct);

            if (existing is null)
            {
                // Sync is switched on only for the types accepted by IsAutoSyncFolder. LastSeenUid
                // is not set here, so the first fetch starts from the entity's default.
                var newFolder = new MailFolder
                {
                    AccountId = account.Id,
                    Name = serverFolder.Path,
                    DisplayName = serverFolder.DisplayName,
                    FolderType = serverFolder.FolderType,
                    UidValidity = serverFolder.UidValidity,
                    MessageCount = serverFolder.MessageCount,
                    UnreadCount = serverFolder.UnreadCount,
                    IsSubscribed = serverFolder.IsSubscribed,
                    IsSyncEnabled = IsAutoSyncFolder(serverFolder.FolderType)
                };

                await _folderRepository.AddAsync(newFolder, ct);

                // Update account mappenpaden aan de hand van gevonden mappen
                UpdateAccountFolderPaths(account, serverFolder);
                // The account is saved once for every new folder, even when
                // UpdateAccountFolderPaths changed nothing.
                await _accountRepository.UpdateAsync(account, ct);
            }
            else
            {
                var changed = false;

                // A new UIDVALIDITY means the stored UIDs no longer match the server's. Setting
                // LastSeenUid to 0 makes the next SyncFolderAsync fetch the folder from the start.
                if (existing.UidValidity != serverFolder.UidValidity)
                {
                    _logger.LogWarning(
                        "UIDVALIDITY gewijzigd voor map {Folder}, volledige hersynchronisatie vereist",
                        serverFolder.Path);

                    existing.UidValidity = serverFolder.UidValidity;
                    existing.LastSeenUid = 0;
                    changed = true;
                }

                // A type change also recomputes IsSyncEnabled, replacing whatever value was
                // stored. It also offers the path to the account's special-folder paths, which
                // fills only paths still null.
                if (existing.FolderType != serverFolder.FolderType)
                {
                    _logger.LogInformation(
                        "Maptype bijgewerkt voor {Folder}: {OldType} → {NewType}",
                        serverFolder.Path,
                        existing.FolderType,
                        serverFolder.FolderType);

                    existing.FolderType = serverFolder.FolderType;
                    existing.IsSyncEnabled = IsAutoSyncFolder(serverFolder.FolderType);

                    UpdateAccountFolderPaths(account, serverFolder);
                    await _accountRepository.UpdateAsync(account, ct);
                    changed = true;
                }

                if (existing.MessageCount != serverFolder.MessageCount)
                {
                    existing.MessageCount = serverFolder.MessageCount;
                    changed = true;
                }

                if (existing.UnreadCount != serverFolder.UnreadCount)
                {
                    existing.UnreadCount = serverFolder.UnreadCount;
                    changed = true;
                }

                if (existing.IsSubscribed != serverFolder.IsSubscribed)
                {
                    existing.IsSubscribed = serverFolder.IsSubscribed;
                    changed = true;
                }

                // All changed fields of one folder are written with a single UpdateAsync.
                if (changed)
                {
                    await _folderRepository.UpdateAsync(existing, ct);
                }
            }
        }
    }

    /// <summary>
    /// Fetches messages above LastSeenUid, limited by the account's SyncLimit, and stores the ones
    /// not yet present. It then moves LastSeenUid and LastSyncAt forward. If an exception occurs,
    /// the folder record is not updated, so the next run fetches from the old UID again.
    /// </summary>
    private async Task SyncFolderAsync(MailAccount account, MailFolder folder, CancellationToken ct)
    {
        try
        {
            var newMessages = await _imapService.FetchNewMessagesAsync(
                account,
                folder,
                folder.LastSeenUid,
                account.SyncLimit,
                ct);

            var savedCount = 0;
            // highestUid starts at the stored value so it can only grow. For example, with
            // LastSeenUid 40 and incoming UIDs 41 and 43, it ends at 43 whether or not 43 was
            // already stored.
            var highestUid = folder.LastSeenUid;

            foreach (var incoming in newMessages)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // The duplicate check uses folder, UID and UIDVALIDITY together. A message saved
                // in an earlier run that failed before LastSeenUid was written is therefore
                // skipped rather than stored twice.
                var exists = await _messageRepository.ExistsAsync(
                    folder.Id,
                    incoming.Uid,
                    incoming.UidValidity,
                    ct);

                if (exists)
                {
                    // Skipped duplicates still raise highestUid, so the next run does not request
                    // them again.
                    highestUid = Math.Max(highestUid, incoming.Uid);
                    continue;
                }

                var message = MapToEntity(incoming, account.Id, folder.Id);
                await _messageRepository.AddAsync(message, ct);
                savedCount++;

                // AI-jobs inplannen voor nieuwe berichten in de inbox
                if (folder.FolderType == FolderType.Inbox)
                {
                    // The jobs reference message.Id as it stands after AddAsync has returned.
                    await _aiJobQueue.EnqueueAsync(
                        new AiJob
                        {
                            MessageId = message.Id,
                            JobType = AiTaskType.Classify
                        },
                        ct);

                    await _aiJobQueue.EnqueueAsync(
                        new AiJob
                        {
                            MessageId = message.Id,
                            JobType = AiTaskType.Summarize
                        },
                        ct);

                    // The attachment job is queued only for inbox messages with HasAttachments
                    // set. Classify and Summarize are queued for every new inbox message.
                    if (message.HasAttachments)
                    {
                        await _aiJobQueue.EnqueueAsync(
                            new AiJob
                            {
                                MessageId = message.Id,
                                JobType = AiTaskType.AnalyzeAttachment
                            },
                            ct);
                    }
                }

                if (incoming.Uid > highestUid)
                {
                    highestUid = incoming.Uid;
                }
            }

            // LastSyncAt is set even when nothing new arrived. It is also set after a cancelled
            // loop, so the progress reached so far is saved.
            folder.LastSyncAt = DateTime.UtcNow;

            // This guard keeps LastSeenUid from moving backwards, for example when the server
            // returned nothing.
            if (highestUid > folder.LastSeenUid)
            {
                folder.LastSeenUid = highestUid;
            }

            await _folderRepository.UpdateAsync(folder, ct);

            _logger.LogInformation(
                "Map {Folder} gesynchroniseerd: {Count} nieuwe berichten opgeslagen",
                folder.Name,
                savedCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Fout bij synchronisatie van map {Folder}",
                folder.Name);
        }
    }

    private static MailMessage MapToEntity(IncomingMessage inc, int accountId, int folderId)
    {
        return new MailMessage
        {
            AccountId = accountId,
            FolderId = folderId,
            ImapUid = inc.Uid,
            UidValidity = inc.UidValidity,
            MessageId = inc.MessageId,
            InReplyTo = inc.InReplyTo,
            References = inc.References,
            Subject = inc.Subject,
            SenderAddress = inc.SenderAddress,
            SenderDisplayName = inc.SenderDisplayName,
            DateSent = inc.DateSent,
            DateReceived = DateTime.UtcNow,
            IsRead = inc.IsRead,
            IsFlagged = inc.IsFlagged,
            HasAttachments = inc.HasAttachments,
            BodyText = inc.BodyText,
            BodyHtml = inc.BodyHtml,
            RawSize = inc.SizeBytes,
            SyncStatus = SyncStatus.Synced,
            Recipients = inc.Recipients.Select(r => new MessageRecipient
            {
                Address = new SmartMail.Domain.Entities.MailAddress
                {
                    Address = r.Address,
                    DisplayName = r.DisplayName,
                    Domain = r.Address.Contains('@')
                        ? r.Address.Split('@')[1]
                        : string.Empty
                },
                RecipientType = r.Type
            }).ToList(),
            Attachments = inc.Attachments.Select(a => new MessageAttachment
            {
                FileName = a.FileName,
                ContentType = a.ContentType,
                FileSize = a.SizeBytes,
                ContentId = a.ContentId,
                IsInline = a.IsInline,
                LocalPath = a.LocalPath
            }).ToList()
        };
    }

    /// <summary>
    /// Inbox, Sent, Drafts, Spam and Handled folders sync automatically. Trash and every other type
    /// are stored with sync switched off.
    /// </summary>
    private static bool IsAutoSyncFolder(FolderType type)
    {
        return type is FolderType.Inbox
            or FolderType.Sent
            or FolderType.Drafts
            or FolderType.Spam
            or FolderType.Handled;
    }

    /// <summary>
    /// Each ??= fills a path only while it is still null and the folder has the matching type;
    /// otherwise the expression yields null, which leaves a null path null. At most one path
    /// changes per call, and a path once set is never overwritten. For example, the first Sent
    /// folder found sets SentFolderPath, and a later Sent folder leaves it alone. Inbox has no path
    /// here.
    /// </summary>
    private static void UpdateAccountFolderPaths(MailAccount account, FolderInfo folder)
    {
        account.HandledFolderPath ??= folder.FolderType == FolderType.Handled
            ? folder.Path
            : null;

        account.SpamFolderPath ??= folder.FolderType == FolderType.Spam
            ? folder.Path
            : null;

        account.DraftsFolderPath ??= folder.FolderType == FolderType.Drafts
            ? folder.Path
            : null;

        account.SentFolderPath ??= folder.FolderType == FolderType.Sent
            ? folder.Path
            : null;

        account.TrashFolderPath ??= folder.FolderType == FolderType.Trash
            ? folder.Path
            : null;
    }
}
