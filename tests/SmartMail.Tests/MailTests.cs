using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Exceptions;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using Xunit;

namespace SmartMail.Tests;

/// <summary>
/// The mail jobs against the mail-server stand-in that test.sh starts (stubs/mailserver).
/// </summary>
public class MailTests : IDisposable
{
    private static readonly string Host = TestApp.MailHost;
    private static readonly string User = TestApp.MailUser;
    private static readonly string Password = TestApp.MailPassword;

    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own TestApp, released in
    /// Dispose.
    /// </summary>
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>A new account for the stand-in's user, synced once so its folders are known.</summary>
    private async Task<MailAccount> NewSyncedAccountAsync()
    {
        var account = await _app.CreateMailAccountAsync();
        await SyncAsync(account);
        return account;
    }

    private Task SyncAsync(MailAccount account)
        => _app.InScopeAsync(sp => sp.GetRequiredService<MailSyncService>().SyncAccountAsync(account.Id));

    private Task SendAsync(MailAccount account, string subject, int? inReplyTo = null, IReadOnlyList<string>? attachments = null)
        => _app.InScopeAsync(sp => sp.GetRequiredService<ComposeService>().SendAsync(new ComposeRequest(
            account.Id, [User], [], [], subject, $"Tekst van {subject}.", $"<p>Tekst van {subject}.</p>", inReplyTo, attachments)));

    private async Task<MailMessage?> FindAsync(MailAccount account, string subject)
    {
        await using var db = _app.Db.Create();
        return await db.MailMessages.Include(m => m.Folder).Include(m => m.Attachments)
            .Include(m => m.Recipients).ThenInclude(r => r.Address)
            .SingleOrDefaultAsync(m => m.AccountId == account.Id && m.Subject == subject && !m.IsDeleted);
    }

    /// <summary>
    /// The GUID keeps subjects unique in the shared mailbox, so a lookup by subject finds exactly
    /// one message.
    /// </summary>
    private static string Unique(string text) => $"{text} {Guid.NewGuid():N}";

    /// <summary>The subjects in a server folder, with whether each is marked \Seen.</summary>
    internal static async Task<Dictionary<string, bool>> OnServerAsync(string folderName)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(Host, 143, false);
        await client.AuthenticateAsync(User, Password);
        var folder = await client.GetFolderAsync(folderName);
        // Opening read-only leaves the \Seen flags untouched by this check.
        await folder.OpenAsync(FolderAccess.ReadOnly);
        var uids = await folder.SearchAsync(SearchQuery.All);
        var result = new Dictionary<string, bool>();
        // An empty folder skips the fetch and yields an empty dictionary.
        if (uids.Count > 0)
            foreach (var summary in await folder.FetchAsync(uids, MessageSummaryItems.Envelope | MessageSummaryItems.Flags))
                result[summary.Envelope.Subject ?? string.Empty] = summary.Flags!.Value.HasFlag(MessageFlags.Seen);
        await client.DisconnectAsync(true);
        return result;
    }

    [Fact]
    public async Task Account_setup_stores_passwords_and_connection_tests_suggest_what_works()
    {
        // A distinct SMTP password shows that the two credentials are stored separately and
        // returned in the right slots.
        var account = await _app.CreateMailAccountAsync(signature: null, smtpPassword: "smtp-" + Password);
        var (stored, imapPassword, smtpPassword) = await _app.InScopeAsync(sp =>
            sp.GetRequiredService<AccountService>().GetAccountWithCredentialsAsync(account.Id));
        Assert.Equal((User, Password, "smtp-" + Password), (stored!.EmailAddress, imapPassword, smtpPassword));

        await _app.InScopeAsync(async sp =>
        {
            var accounts = sp.GetRequiredService<AccountService>();
            Assert.True((await accounts.TestImapAsync(Host, 143, false, User, Password)).Success);
            Assert.True((await accounts.TestSmtpAsync(Host, 25, SmtpSecurity.None, User, Password)).Success);

            // Port 993 with SSL cannot connect, and the result suggests port 143 without SSL, the
            // setting that works.
            var wrongPort = await accounts.TestImapAsync(Host, 993, true, User, Password);
            Assert.False(wrongPort.Success);
            Assert.StartsWith("Geen verbinding mogelijk met server.", wrongPort.ErrorMessage);
            Assert.Equal((143, false), (wrongPort.Alternatief!.Port, wrongPort.Alternatief.UseSsl));

            // On the right port, turning SSL on fails at the handshake, which is reported apart
            // from a connection failure.
            var wrongSecurity = await accounts.TestImapAsync(Host, 143, true, User, Password);
            Assert.Equal("SSL-handshake mislukt. Probeer zonder SSL of op een andere poort.", wrongSecurity.ErrorMessage);
            Assert.Equal("poort 143 zonder SSL", wrongSecurity.Alternatief!.Beschrijving);

            // STARTTLS on 587 fails, and the suggested alternative is port 25 without security.
            var wrongSmtp = await accounts.TestSmtpAsync(Host, 587, SmtpSecurity.StartTls, User, Password);
            Assert.False(wrongSmtp.Success);
            Assert.Equal((25, SmtpSecurity.None), (wrongSmtp.Alternatief!.Port, wrongSmtp.Alternatief.SmtpBeveiliging));

            // A wrong password gets no alternative, since another port or security mode would not
            // help.
            var wrongPassword = await accounts.TestImapAsync(Host, 143, false, User, "fout");
            Assert.Equal("Authenticatie mislukt. Controleer gebruikersnaam en wachtwoord.", wrongPassword.ErrorMessage);
            Assert.Null(wrongPassword.Alternatief);
        });
    }

    [Fact]
    public async Task Sync_stores_folders_and_new_mail_with_attachments_and_queues_its_ai_jobs()
    {
        var account = await NewSyncedAccountAsync();
        await using (var db = _app.Db.Create())
        {
            // Folder types are keyed by server folder name, e.g. "Junk" becomes Spam and
            // "Afgehandeld" becomes Handled.
            var types = await db.MailFolders.Where(f => f.AccountId == account.Id).ToDictionaryAsync(f => f.Name, f => f.FolderType);
            Assert.Equal(FolderType.Inbox, types["INBOX"]);
            Assert.Equal(FolderType.Handled, types["Afgehandeld"]);
            Assert.Equal(FolderType.Spam, types["Junk"]);
            Assert.Equal(FolderType.Drafts, types["Drafts"]);
            var stored = await db.MailAccounts.SingleAsync(a => a.Id == account.Id);
            Assert.Equal(("Afgehandeld", "Junk", "Drafts", "Sent", "Trash"),
                (stored.HandledFolderPath, stored.SpamFolderPath, stored.DraftsFolderPath, stored.SentFolderPath, stored.TrashFolderPath));
        }

        var subject = Unique("Offerte");
        var file = Path.Combine(Path.GetTempPath(), $"offerte-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(file, "Prijs: 100 euro");
        await SendAsync(account, subject, attachments: [file]);
        // The mail goes to the account's own address, so this sync picks it up from INBOX.
        await SyncAsync(account);

        var message = await FindAsync(account, subject);
        Assert.NotNull(message);
        Assert.Equal(FolderType.Inbox, message.Folder.FolderType);
        Assert.Equal(User, message.SenderAddress);
        Assert.Equal([(User, RecipientType.To)], message.Recipients.Select(r => (r.Address.Address, r.RecipientType)));
        var attachment = Assert.Single(message.Attachments);
        Assert.Equal(Path.GetFileName(file), attachment.FileName);
        Assert.Equal("Prijs: 100 euro", await File.ReadAllTextAsync(attachment.LocalPath!));
        List<AiJob> jobs;
        await using (var db = _app.Db.Create())
            jobs = await db.AiJobs.Where(j => j.MessageId == message.Id).OrderBy(j => j.JobType).ToListAsync();
        // Ordering by JobType makes the check independent of insertion order; the attachment job
        // exists because the mail carries a file.
        Assert.Equal([AiTaskType.Classify, AiTaskType.Summarize, AiTaskType.AnalyzeAttachment], jobs.Select(j => j.JobType));

        // The worker runs them; an offer needs a reply, so its classification queues a draft.
        var worker = await _app.StartWorkerAsync();
        // The first wait covers the jobs the sync queued; classifying an offer queues a draft job
        // for the same message.
        await _app.WaitUntilDoneAsync(jobs);
        await using (var db = _app.Db.Create())
            jobs = await db.AiJobs.Where(j => j.MessageId == message.Id).ToListAsync();
        // The list is reloaded and waited on again so the draft job queued during the first wait
        // also finishes.
        await _app.WaitUntilDoneAsync(jobs);
        await worker.StopAsync(CancellationToken.None);
        await using (var db = _app.Db.Create())
        {
            Assert.Equal(NeedsReply.Yes, (await db.AiClassifications.SingleAsync(c => c.MessageId == message.Id)).NeedsReply);
            Assert.Contains("\"IsRisky\":false", (await db.MessageAttachments.SingleAsync(a => a.MessageId == message.Id)).AnalysisResult);
            Assert.Equal(DraftStatus.Ready, (await db.Drafts.SingleAsync(d => d.OriginalMessageId == message.Id)).Status);
        }

        // A second run fetches only what is new.
        await SyncAsync(account);
        // The second sync must not store a duplicate of the already fetched message.
        await using (var db = _app.Db.Create())
            Assert.Equal(1, await db.MailMessages.CountAsync(m => m.AccountId == account.Id && m.Subject == subject));

        // The folder keeps the server's UIDVALIDITY, and a run that finds only stored mail (as after
        // a lost folder update) still moves LastSeenUid past it.
        long lastSeen;
        await using (var db = _app.Db.Create())
        {
            var inbox = await db.MailFolders.SingleAsync(f => f.Id == message.FolderId);
            Assert.Equal(message.UidValidity, inbox.UidValidity);
            (lastSeen, inbox.LastSeenUid) = (inbox.LastSeenUid, 0);
            await db.SaveChangesAsync();
        }
        await SyncAsync(account);
        await using (var db = _app.Db.Create())
            Assert.Equal(lastSeen, (await db.MailFolders.SingleAsync(f => f.Id == message.FolderId)).LastSeenUid);
        File.Delete(file);
    }

    [Fact]
    public async Task Send_delivers_with_signature_refuses_in_test_mode_and_a_reply_files_the_original()
    {
        var account = await NewSyncedAccountAsync();

        var blocked = Unique("Testmodus");
        // Test mode is a stored setting; it is switched off again before the real sends below,
        // which would otherwise throw too.
        await _app.InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().SetTestModeAsync(true));
        await Assert.ThrowsAsync<TestModeException>(() => SendAsync(account, blocked));
        await _app.InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().SetTestModeAsync(false));

        var original = Unique("Vraag");
        await SendAsync(account, original);
        await SyncAsync(account);
        var message = await FindAsync(account, original);
        Assert.Contains("<p>-- Piet Jansen</p>", message!.BodyHtml);
        // The send refused in test mode must never have reached the server.
        Assert.False((await OnServerAsync("INBOX")).ContainsKey(blocked));

        // A ready draft linked to the original; the reply below marks it Sent and records a
        // correction against it.
        var draft = new Draft { AccountId = account.Id, OriginalMessageId = message.Id, Status = DraftStatus.Ready, AiProvider = "anthropic",
            BodyText = "Beste Piet,\n\nDank voor uw vraag. Het antwoord volgt.\n\nGroet,\nPiet" };
        await _app.InScopeAsync(sp => sp.GetRequiredService<SmartMail.Domain.Interfaces.IDraftRepository>().AddAsync(draft));
        // inReplyTo carries the original's id, and sending the reply files the original in
        // Handled, locally and on the server.
        await SendAsync(account, "Re: " + original, inReplyTo: message.Id);

        Assert.Equal(FolderType.Handled, (await FindAsync(account, original))!.Folder.FolderType);
        Assert.True((await OnServerAsync("Afgehandeld")).ContainsKey(original));
        Assert.False((await OnServerAsync("INBOX")).ContainsKey(original));
        await using var db = _app.Db.Create();
        Assert.Equal(DraftStatus.Sent, (await db.Drafts.FindAsync(draft.Id))!.Status);
        Assert.True(await db.DraftCorrections.AnyAsync(c => c.DraftId == draft.Id));
    }

    [Fact]
    public async Task Drafts_are_kept_on_the_server_replaced_on_save_and_removed_on_delete()
    {
        var account = await NewSyncedAccountAsync();
        var first = Unique("Concept");
        var draft = await _app.InScopeAsync(sp => sp.GetRequiredService<ComposeService>().SaveDraftAsync(
            new ComposeRequest(account.Id, ["klant@firma.nl"], [], [], first, "Eerste versie", "<p>Eerste versie</p>"), null));
        // Saving appends the draft to the server's Drafts folder, so it gets a UID.
        Assert.NotNull(draft.ImapUid);
        Assert.True((await OnServerAsync("Drafts")).ContainsKey(first));

        var second = Unique("Concept");
        var saved = await _app.InScopeAsync(sp => sp.GetRequiredService<ComposeService>().SaveDraftAsync(
            new ComposeRequest(account.Id, ["klant@firma.nl"], [], [], second, "Tweede versie", "<p>Tweede versie</p>"), draft.Id));
        Assert.Equal(draft.Id, saved.Id);
        // A second save keeps the local id but replaces the server copy, which gets a new UID.
        Assert.NotEqual(draft.ImapUid, saved.ImapUid);
        var onServer = await OnServerAsync("Drafts");
        Assert.False(onServer.ContainsKey(first));
        Assert.True(onServer.ContainsKey(second));

        await _app.InScopeAsync(sp => sp.GetRequiredService<ComposeService>().DeleteDraftAsync(draft.Id));
        Assert.False((await OnServerAsync("Drafts")).ContainsKey(second));
        await using var db = _app.Db.Create();
        // Deletion is soft locally: the row stays, flagged IsDeleted.
        Assert.True((await db.Drafts.FindAsync(draft.Id))!.IsDeleted);
    }

    [Fact]
    public async Task Read_flags_and_moves_reach_the_server_and_bulk_actions_pass_failing_ids()
    {
        var account = await NewSyncedAccountAsync();
        var subjects = new[] { Unique("Lezen"), Unique("Verplaatsen"), Unique("Afhandelen"), Unique("Spam"), Unique("Bulk") };
        foreach (var subject in subjects)
            await SendAsync(account, subject);
        await SyncAsync(account);
        var ids = new List<int>();
        foreach (var subject in subjects)
            ids.Add((await FindAsync(account, subject))!.Id);

        await _app.InScopeAsync(async sp =>
        {
            var messages = sp.GetRequiredService<MessageService>();
            await messages.MarkAsReadAsync(ids[0]);
            // The \Seen flag is checked on the server, not only in the database.
            Assert.True((await OnServerAsync("INBOX"))[subjects[0]]);
            await messages.MarkAsUnreadAsync(ids[0]);
            Assert.False((await OnServerAsync("INBOX"))[subjects[0]]);

            await using var db = _app.Db.Create();
            var trash = await db.MailFolders.SingleAsync(f => f.AccountId == account.Id && f.Name == "Trash");
            await messages.MoveToFolderAsync(ids[1], trash.Id);
            await messages.MoveToHandledAsync(ids[2]);
            await messages.MoveToSpamAsync(ids[3]);
            // A folder the server lacks refuses the move, and the message stays where it is.
            var localOnly = new SmartMail.Domain.Entities.MailFolder { AccountId = account.Id, Name = "Alleen lokaal", DisplayName = "Alleen lokaal" };
            await sp.GetRequiredService<SmartMail.Domain.Interfaces.IMailFolderRepository>().AddAsync(localOnly);
            await messages.MoveToFolderAsync(ids[4], localOnly.Id);

            var bulk = sp.GetRequiredService<BulkActionService>();
            // 999_999 matches no message; the bulk action skips it and still marks ids[4] as read.
            await bulk.MarkReadAsync([999_999, ids[4]]);
        });

        // A moved row carries its UID in the new folder: the sync stores no second copy and a flag
        // change reaches the moved message.
        await SyncAsync(account);
        // This succeeding on the server shows the row holds the UID the message has in
        // Afgehandeld.
        await _app.InScopeAsync(sp => sp.GetRequiredService<MessageService>().MarkAsReadAsync(ids[2]));
        Assert.True((await OnServerAsync("Afgehandeld"))[subjects[2]]);

        Assert.True((await OnServerAsync("Trash")).ContainsKey(subjects[1]));
        Assert.True((await OnServerAsync("Afgehandeld")).ContainsKey(subjects[2]));
        Assert.True((await OnServerAsync("Junk")).ContainsKey(subjects[3]));
        // The bulk mark-read reached the server for the message still in INBOX.
        Assert.True((await OnServerAsync("INBOX"))[subjects[4]]);
        var inbox = await OnServerAsync("INBOX");
        Assert.DoesNotContain(subjects[1], inbox.Keys);
        Assert.Equal(
            [FolderType.Trash, FolderType.Handled, FolderType.Spam],
            [(await FindAsync(account, subjects[1]))!.Folder.FolderType, (await FindAsync(account, subjects[2]))!.Folder.FolderType,
             (await FindAsync(account, subjects[3]))!.Folder.FolderType]);
        Assert.True((await FindAsync(account, subjects[4]))!.IsRead);
        // The failed move left this message in the inbox.
        Assert.Equal(FolderType.Inbox, (await FindAsync(account, subjects[4]))!.Folder.FolderType);
    }

    /// <summary>Runs the Classify job that the sync queued for the message with this subject.</summary>
    private async Task ClassifyAsync(MailAccount account, string subject)
    {
        var message = await FindAsync(account, subject);
        await using var db = _app.Db.Create();
        // The sync queues exactly one Classify job per message; Single fails otherwise.
        var job = await db.AiJobs.SingleAsync(j => j.MessageId == message!.Id && j.JobType == AiTaskType.Classify);
        // The pipeline runs the job directly in a scope, with no worker involved.
        await _app.InScopeAsync(sp => sp.GetRequiredService<SmartMail.AI.Pipeline.AiProcessingPipeline>().ProcessAsync(job.Id));
    }

    [Fact]
    public async Task Mail_rules_and_blocked_senders_file_new_mail_when_it_is_classified()
    {
        var account = await NewSyncedAccountAsync();
        var filed = Unique("Project");
        // The rule matches on the unique subject, so only this test's mail is moved.
        await _app.InScopeAsync(sp => sp.GetRequiredService<SmartMail.Domain.Interfaces.IMailRuleRepository>().AddAsync(new MailRule
        {
            Name = "Projecten", ConditionType = "SubjectContains", ConditionValue = filed, Action = "MoveToFolder",
            ActionValue = "Afgehandeld", AccountId = account.Id
        }));
        await SendAsync(account, filed);
        await SyncAsync(account);
        // Rules are applied when the Classify job runs, not during the sync.
        await ClassifyAsync(account, filed);
        Assert.Equal(FolderType.Handled, (await FindAsync(account, filed))!.Folder.FolderType);
        Assert.True((await OnServerAsync("Afgehandeld")).ContainsKey(filed));

        var subject = Unique("Reclame");
        await SendAsync(account, subject);
        await SyncAsync(account);
        var message = await FindAsync(account, subject);

        await _app.InScopeAsync(async sp =>
        {
            var spam = sp.GetRequiredService<SpamService>();
            await spam.MarkAsBlockedFromMessageAsync(message!.Id);
            // Blocking from a message records the sender's full address, not its domain.
            Assert.Contains(await spam.GetBlockedSendersAsync(account.Id), b => b.Value == User && !b.IsDomain);
        });
        // Blocking also moves the message itself to spam, locally and on the server.
        Assert.Equal(FolderType.Spam, (await FindAsync(account, subject))!.Folder.FolderType);
        Assert.True((await OnServerAsync("Junk")).ContainsKey(subject));

        // New mail from the blocked sender goes to spam once its Classify job runs.
        var next = Unique("Reclame");
        await SendAsync(account, next);
        await SyncAsync(account);
        await ClassifyAsync(account, next);
        Assert.Equal(FolderType.Spam, (await FindAsync(account, next))!.Folder.FolderType);
        Assert.True((await OnServerAsync("Junk")).ContainsKey(next));
    }
}
