/*
 * Implements IImapService on top of MailKit. Each public call gets its own authenticated
 * ImapClient from ConnectAsync, which reads the account's password from the secret store;
 * AppendDraftMessageAsync gets one through AppendDraftAsync. The call then looks up a folder by
 * name, does its work and disconnects before returning. No connection or folder state is kept
 * between calls. Message fetches select UIDs above a last-seen UID and turn each message into an
 * IncomingMessage, writing its attachments to disk under AttachmentRoot. Move, flag and draft
 * calls log failures and return false or null, while folder listing, sync, fetch and connection
 * tests let exceptions reach the caller.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using MimeKit;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using MailFolder = SmartMail.Domain.Entities.MailFolder;

namespace SmartMail.Mail;

public class MailKitImapService : IImapService
{
    /// <summary>
    /// Holds the IMAP password for each account, looked up by account id on every connect.
    /// </summary>
    private readonly Application.Interfaces.ISecretStore _secretStore;
    private readonly ILogger<MailKitImapService> _logger;

    public MailKitImapService(
        Application.Interfaces.ISecretStore secretStore,
        ILogger<MailKitImapService> logger)
    {
        _secretStore = secretStore;
        _logger = logger;
    }

    /// <summary>
    /// Only the personal namespaces are walked, so shared and other-user namespaces are absent from
    /// the result.
    /// </summary>
    public async Task<IReadOnlyList<FolderInfo>> GetFoldersAsync(MailAccount account, CancellationToken ct = default)
    {
        // The using declaration disposes the client on every path, including exceptions; the
        // explicit DisconnectAsync below only runs on success.
        using var client = await ConnectAsync(account, ct);
        var result = new List<FolderInfo>();

        foreach (var ns in client.PersonalNamespaces)
        {
            // Count, Unread and UidValidity are requested in the listing so each folder's totals
            // and UIDVALIDITY are filled without opening it. Subscribed and unsubscribed folders
            // are both listed.
            var folders = client.GetFolders(ns, StatusItems.Count | StatusItems.Unread | StatusItems.UidValidity, false, ct);
            foreach (var folder in folders)
            {
                var folderType = MapFolderType(folder);
                result.Add(new FolderInfo(
                    folder.FullName,
                    folder.Name,
                    folderType,
                    folder.UidValidity,
                    folder.IsSubscribed,
                    folder.Count,
                    folder.Unread));
            }
        }

        await client.DisconnectAsync(true, ct);
        return result;
    }

    public async Task<SyncResult> SyncFolderAsync(
        MailAccount account, MailFolder folder, SyncOptions options, CancellationToken ct = default)
    {
        using var client = await ConnectAsync(account, ct);
        var imapFolder = await client.GetFolderAsync(folder.Name, ct);
        // Read-only access keeps the sync from changing anything on the server, such as flags.
        await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct);

        int newMessages = 0;
        int updatedMessages = 0;

        // TakeLast keeps only the last Limit UIDs of the search result. With 500 results and a
        // Limit of 100, only the last 100 are fetched; a Limit of zero or below leaves the list
        // empty.
        var allUids = (await imapFolder.SearchAsync(SearchQuery.All, ct)).ToList();
        var recentUids = allUids.TakeLast(options.Limit).ToList();

        if (recentUids.Count > 0)
        {
            var summaries = await imapFolder.FetchAsync(recentUids,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope | MessageSummaryItems.Size | MessageSummaryItems.Body,
                ct);

            // Only UIDs above LastSeenUid inside that window count as new. With LastSeenUid 450
            // and a window of UIDs 401 to 500, this gives 50.
            newMessages = summaries.Count(s => s.UniqueId.Id > (uint)folder.LastSeenUid);
        }

        // The last UID of the window becomes the new high-water mark. An empty folder keeps the
        // stored LastSeenUid instead.
        var highestUid = recentUids.Count > 0 ? recentUids[recentUids.Count - 1].Id : (uint)folder.LastSeenUid;
        // A HighestModSeq of 0 means the server reported no mod-sequence, and is returned as null
        // rather than 0.
        var highestModSeq = imapFolder.HighestModSeq > 0 ? (long?)imapFolder.HighestModSeq : null;

        await client.DisconnectAsync(true, ct);
        // The third count is always 0 here, and the status is the fixed text "Success".
        return new SyncResult(newMessages, updatedMessages, 0, highestUid, highestModSeq, "Success");
    }

    public async Task<bool> MoveMessageAsync(
        MailAccount account, MailMessage message, MailFolder destination, CancellationToken ct = default)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            var sourceFolder = await client.GetFolderAsync(message.Folder.Name, ct);
            // The source needs write access because both branches below remove the message from
            // it.
            await sourceFolder.OpenAsync(FolderAccess.ReadWrite, ct);

            var destFolder = await client.GetFolderAsync(destination.Name, ct);
            // ImapUid is a long narrowed to a 32-bit IMAP UID, so the stored value must fit in a
            // uint.
            var uid = new UniqueId((uint)message.ImapUid);

            UniqueId? movedUid;
            // MOVE moves the message in one server command; without it the fallback takes three
            // separate commands.
            if (client.Capabilities.HasFlag(ImapCapabilities.Move))
            {
                movedUid = await sourceFolder.MoveToAsync(uid, destFolder, ct);
            }
            else
            {
                // Fallback: copy then delete + expunge
                movedUid = await sourceFolder.CopyToAsync(uid, destFolder, ct);
                // The true argument asks the server not to echo the changed flags back.
                await sourceFolder.AddFlagsAsync(uid, MessageFlags.Deleted, true, ct);
                // EXPUNGE without UIDs removes every message in the folder marked Deleted, not
                // only this one.
                await sourceFolder.ExpungeAsync(ct);
            }

            // The copy in the destination has a UID of its own (reported with UIDPLUS); the caller
            // saves the message, so the next sync of that folder recognises it.
            if (movedUid is { } moved)
            {
                // The message object is changed in place; the return value only reports success.
                message.ImapUid = moved.Id;
                message.UidValidity = moved.Validity;
            }

            await client.DisconnectAsync(true, ct);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including a missing password or a lost connection, ends up here and
            // gives false.
            _logger.LogError(ex, "Fout bij verplaatsen bericht {MessageId}", message.Id);
            return false;
        }
    }

    /// <summary>
    /// isRead maps onto the \Seen flag: true adds it and false removes it.
    /// </summary>
    public async Task<bool> SetFlagsAsync(
        MailAccount account, MailFolder folder, long uid, bool isRead, CancellationToken ct = default)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            var imapFolder = await client.GetFolderAsync(folder.Name, ct);
            await imapFolder.OpenAsync(FolderAccess.ReadWrite, ct);

            var uniqueId = new UniqueId((uint)uid);

            if (isRead)
                await imapFolder.AddFlagsAsync(uniqueId, MessageFlags.Seen, true, ct);
            else
                await imapFolder.RemoveFlagsAsync(uniqueId, MessageFlags.Seen, true, ct);

            await client.DisconnectAsync(true, ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fout bij aanpassen vlaggen UID {Uid}", uid);
            return false;
        }
    }

    /// <summary>
    /// Builds a MIME message from the parts, serializes it and hands the bytes to AppendDraftAsync.
    /// MailboxAddress.Parse throws on an address it cannot parse, and because this happens before
    /// AppendDraftAsync's try block, the exception reaches the caller instead of becoming null.
    /// </summary>
    public async Task<long?> AppendDraftMessageAsync(
        MailAccount account, MailFolder draftsFolder,
        string fromDisplayName, string fromAddress,
        string subject,
        IReadOnlyList<string> to, IReadOnlyList<string> cc,
        string? bodyText, string? bodyHtml,
        CancellationToken ct = default)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(fromDisplayName, fromAddress));
        foreach (var addr in to) message.To.Add(MailboxAddress.Parse(addr));
        foreach (var addr in cc) message.Cc.Add(MailboxAddress.Parse(addr));
        message.Subject = subject;

        // With both bodies set, BodyBuilder produces a text and HTML alternative; with only one
        // set, that single part becomes the body.
        var bodyBuilder = new BodyBuilder();
        if (bodyText is not null) bodyBuilder.TextBody = bodyText;
        if (bodyHtml is not null) bodyBuilder.HtmlBody = bodyHtml;
        message.Body = bodyBuilder.ToMessageBody();

        using var ms = new MemoryStream();
        await message.WriteToAsync(ms, ct);

        return await AppendDraftAsync(account, draftsFolder, ms.ToArray(), ct);
    }

    /// <summary>
    /// Returns the new UID only when the server reports one. A server without that report and a
    /// failed append both give null.
    /// </summary>
    public async Task<long?> AppendDraftAsync(
        MailAccount account, MailFolder draftsFolder, byte[] mimeData, CancellationToken ct = default)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            var folder = await client.GetFolderAsync(draftsFolder.Name, ct);
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);

            using var ms = new MemoryStream(mimeData);
            // The raw bytes are parsed back into a MimeMessage so MailKit can append it.
            var message = await MimeMessage.LoadAsync(ms, ct);
            // Draft marks the message as a draft, and Seen keeps it from showing as unread.
            var appendedUid = await folder.AppendAsync(message, MessageFlags.Draft | MessageFlags.Seen, ct);
            await client.DisconnectAsync(true, ct);
            return appendedUid?.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fout bij opslaan concept in IMAP");
            return null;
        }
    }

    public async Task<bool> DeleteDraftAsync(
        MailAccount account, MailFolder draftsFolder, long uid, CancellationToken ct = default)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            var folder = await client.GetFolderAsync(draftsFolder.Name, ct);
            await folder.OpenAsync(FolderAccess.ReadWrite, ct);

            var uniqueId = new UniqueId((uint)uid);
            // Flagging Deleted and then expunging removes the draft. Like the move fallback, the
            // expunge also removes any other message in the folder already marked Deleted.
            await folder.AddFlagsAsync(uniqueId, MessageFlags.Deleted, true, ct);
            await folder.ExpungeAsync(ct);
            await client.DisconnectAsync(true, ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fout bij verwijderen concept UID {Uid}", uid);
            return false;
        }
    }

    /// <summary>
    /// Returns at most limit messages with UIDs above sinceUid, downloading each one in full.
    /// Unlike the write methods, connect and search failures propagate to the caller.
    /// </summary>
    public async Task<IReadOnlyList<IncomingMessage>> FetchNewMessagesAsync(
        MailAccount account, MailFolder folder, long sinceUid, int limit, CancellationToken ct = default)
    {
        using var client = await ConnectAsync(account, ct);
        var imapFolder = await client.GetFolderAsync(folder.Name, ct);
        await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct);

        // Haal berichten op met UID groter dan sinceUid
        var query = sinceUid > 0
            ? SearchQuery.Uids(new UniqueIdRange(new UniqueId((uint)(sinceUid + 1)), UniqueId.MaxValue))
            : SearchQuery.All;

        var uids = (await imapFolder.SearchAsync(query, ct)).ToList();
        // As in SyncFolderAsync, only the last limit UIDs of the search result are kept.
        var targetUids = uids.TakeLast(limit).ToList();

        // Returning early skips the fetch but still logs out cleanly.
        if (targetUids.Count == 0)
        {
            await client.DisconnectAsync(true, ct);
            return Array.Empty<IncomingMessage>();
        }

        // Haal envelope + body op
        var summaries = await imapFolder.FetchAsync(targetUids,
            MessageSummaryItems.UniqueId | MessageSummaryItems.Flags |
            MessageSummaryItems.Envelope | MessageSummaryItems.Body | MessageSummaryItems.Size |
            MessageSummaryItems.References, ct);

        var result = new List<IncomingMessage>();

        foreach (var summary in summaries)
        {
            // A failure on one message is logged and that message is skipped, so one bad message
            // does not abort the batch. Cancellation is not caught here and stops the loop.
            try
            {
                // Haal volledig bericht op voor body
                var msg = await imapFolder.GetMessageAsync(summary.UniqueId, ct);

                var recipients = BuildRecipients(msg);
                // Each message gets its own folder, built from account id, folder id, UIDVALIDITY
                // and UID. For account 7, folder 3, UIDVALIDITY 1700 and UID 42, the path ends in
                // 7/3/1700-42.
                var attachments = BuildAttachments(msg, Path.Combine(AttachmentRoot, account.Id.ToString(),
                    folder.Id.ToString(), $"{imapFolder.UidValidity}-{summary.UniqueId.Id}"));

                // Sender address and name come from the first From mailbox, a missing size becomes
                // 0, and HasAttachments is true when at least one attachment was saved.
                result.Add(new IncomingMessage(
                    summary.UniqueId.Id,
                    imapFolder.UidValidity,
                    msg.MessageId,
                    msg.InReplyTo,
                    string.Join(" ", msg.References),
                    msg.Subject,
                    msg.From.Mailboxes.FirstOrDefault()?.Address,
                    msg.From.Mailboxes.FirstOrDefault()?.Name,
                    msg.Date.UtcDateTime,
                    msg.GetTextBody(MimeKit.Text.TextFormat.Plain),
                    msg.HtmlBody,
                    summary.Flags?.HasFlag(MessageFlags.Seen) == true,
                    summary.Flags?.HasFlag(MessageFlags.Flagged) == true,
                    summary.Size ?? 0,
                    attachments.Count > 0,
                    recipients,
                    attachments));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Kon bericht UID {Uid} niet ophalen, overgeslagen", summary.UniqueId.Id);
            }
        }

        await client.DisconnectAsync(true, ct);
        return result;
    }

    /// <summary>
    /// A failed connect or login throws from ConnectAsync rather than returning false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(MailAccount account, CancellationToken ct = default)
    {
        using var client = await ConnectAsync(account, ct);
        var success = client.IsConnected && client.IsAuthenticated;
        await client.DisconnectAsync(true, ct);
        return success;
    }

    /// <summary>
    /// Recipients are listed in To, Cc, Bcc order. Mailboxes flattens address groups into their
    /// members.
    /// </summary>
    private static IReadOnlyList<IncomingRecipient> BuildRecipients(MimeMessage msg)
    {
        var list = new List<IncomingRecipient>();
        foreach (var to in msg.To.Mailboxes)
            list.Add(new IncomingRecipient(to.Address, to.Name, RecipientType.To));
        foreach (var cc in msg.Cc.Mailboxes)
            list.Add(new IncomingRecipient(cc.Address, cc.Name, RecipientType.Cc));
        foreach (var bcc in msg.Bcc.Mailboxes)
            list.Add(new IncomingRecipient(bcc.Address, bcc.Name, RecipientType.Bcc));
        return list;
    }

    /// <summary>
    /// Fetched attachments are saved under the application's data folder, one folder per message,
    /// so the AI analysis and the MCP tools can read them after the sync.
    /// </summary>
    private static readonly string AttachmentRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartMail", "attachments");

    /// <summary>
    /// Only MimePart attachments are saved, so attached whole messages are skipped by OfType. Two
    /// files both named report.pdf become 1-report.pdf and 2-report.pdf.
    /// </summary>
    private static IReadOnlyList<IncomingAttachment> BuildAttachments(MimeMessage msg, string directory)
    {
        var list = new List<IncomingAttachment>();
        foreach (var attachment in msg.Attachments.OfType<MimePart>())
        {
            // "bijlage" is the fallback name for a part with no file name.
            var fileName = attachment.FileName ?? "bijlage";
            // The index keeps two attachments of the same name apart; the name loses any folder
            // part and any character a file name cannot hold.
            var safeName = string.Concat(Path.GetFileName(fileName)
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The directory is only created when there is at least one attachment, and creating it
            // again is harmless.
            Directory.CreateDirectory(directory);
            var localPath = Path.Combine(directory, $"{list.Count + 1}-{safeName}");
            // File.Create overwrites an existing file, so fetching the same message again rewrites
            // the same paths. A part with no content leaves an empty file.
            using (var file = File.Create(localPath))
                attachment.Content?.DecodeTo(file);

            // The recorded size is the length of the decoded file on disk. Parts not marked as
            // attachments, such as inline images, are flagged as inline.
            list.Add(new IncomingAttachment(
                fileName,
                attachment.ContentType.MimeType,
                new FileInfo(localPath).Length,
                attachment.ContentId,
                !attachment.IsAttachment,
                localPath));
        }
        return list;
    }

    /// <summary>
    /// The password key is "SmartMail/imap/" followed by the account id. A missing password throws
    /// InvalidOperationException before any network traffic.
    /// </summary>
    private async Task<ImapClient> ConnectAsync(MailAccount account, CancellationToken ct)
    {
        var password = await _secretStore.RetrieveAsync($"SmartMail/imap/{account.Id}", ct)
            ?? throw new InvalidOperationException($"Geen IMAP-wachtwoord gevonden voor account {account.Id}.");

        var client = new ImapClient();
        try
        {
            // ImapUseSsl picks SSL on connect when true; when false, MailKit's own rules for that
            // overload decide.
            await client.ConnectAsync(account.ImapHost, account.ImapPort, account.ImapUseSsl, ct);
            await client.AuthenticateAsync(account.ImapUsername, password, ct);
        }
        catch
        {
            // A failed connect or login returns no client to dispose, so it is released here.
            client.Dispose();
            throw;
        }
        return client;
    }

    /// <summary>
    /// Special-use attributes win, checked in the order Inbox, Drafts, Sent, Junk, Trash. Only
    /// without them does the lowercased leaf name decide, so "Sent Items" maps to Sent and "INBOX"
    /// to Inbox. Handled is only reachable through a name, and unknown names map to Custom.
    /// </summary>
    private static FolderType MapFolderType(IMailFolder folder)
    {
        if (folder.Attributes.HasFlag(FolderAttributes.Inbox)) return FolderType.Inbox;
        if (folder.Attributes.HasFlag(FolderAttributes.Drafts)) return FolderType.Drafts;
        if (folder.Attributes.HasFlag(FolderAttributes.Sent)) return FolderType.Sent;
        if (folder.Attributes.HasFlag(FolderAttributes.Junk)) return FolderType.Spam;
        if (folder.Attributes.HasFlag(FolderAttributes.Trash)) return FolderType.Trash;

        return folder.Name.ToLowerInvariant() switch
        {
            "inbox" => FolderType.Inbox,
            "draft" or "drafts" or "entwürfe" => FolderType.Drafts,
            "sent" or "sent items" or "sent messages" or "verzonden" => FolderType.Sent,
            "spam" or "junk" or "junk e-mail" or "ongewenste e-mail" => FolderType.Spam,
            "trash" or "prullenbak" or "deleted items" or "deleted messages" => FolderType.Trash,
            "erledigt" or "afgehandeld" or "handled" => FolderType.Handled,
            _ => FolderType.Custom
        };
    }
}
