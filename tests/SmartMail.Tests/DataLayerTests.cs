/*
 * Tests the repositories and the settings, spam, usage, search and queue services directly against
 * a TestDb database, without the AI host. Most tests build their services by hand on one context,
 * and the queue test resolves them from a service provider instead. Several tests reopen a fresh
 * context to check what was stored rather than tracked instances. Together they pin down lookup
 * and ordering rules, soft versus hard deletes, fallback values, duplicate handling and once-only
 * budget warnings.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;
using SmartMail.Persistence.Repositories;
using Xunit;

namespace SmartMail.Tests;

public class DataLayerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own database, which
    /// Dispose releases.
    /// </summary>
    private readonly TestDb _testDb = new();

    public void Dispose() => _testDb.Dispose();

    /// <summary>
    /// Builds an unsaved account that uses the address for every name field. Its Id is only known
    /// after AddAsync has saved it.
    /// </summary>
    private static MailAccount NewAccount(string email) => new()
    {
        Name = email, DisplayName = email, EmailAddress = email,
        ImapHost = "127.0.0.1", SmtpHost = "127.0.0.1", ImapUsername = email, SmtpUsername = email
    };

    /// <summary>Two stored accounts, each with an inbox.</summary>
    private static async Task<(MailFolder Inbox, MailFolder OtherInbox)> AddTwoInboxesAsync(MailDbContext db)
    {
        var accounts = new MailAccountRepository(db);
        var account = NewAccount("een@example.org");
        var other = NewAccount("twee@example.org");
        await accounts.AddAsync(account);
        await accounts.AddAsync(other);
        // The accounts are saved first, so their generated Ids exist before the folder rows refer
        // to them.
        var inbox = new MailFolder { AccountId = account.Id, Name = "INBOX" };
        var otherInbox = new MailFolder { AccountId = other.Id, Name = "INBOX" };
        await new MailFolderRepository(db).AddAsync(inbox);
        await new MailFolderRepository(db).AddAsync(otherInbox);
        return (inbox, otherInbox);
    }

    [Fact]
    public async Task Settings_read_back_typed_with_fallbacks_and_keep_their_first_category()
    {
        await using var db = _testDb.Create();
        var settings = new ApplicationSettingsService(new SettingsRepository(db));

        // Fall-backs before anything is stored.
        Assert.False(await settings.IsTestModeAsync());
        Assert.Equal(5, await settings.GetSyncIntervalMinutesAsync());
        Assert.True(await settings.GetAutoUpdateEnabledAsync());
        Assert.False(await settings.GetMcpSendMailEnabledAsync());
        Assert.Equal(14, await settings.GetReaderFontSizeAsync());
        // A NaN Left value means no window placement has been stored yet.
        Assert.True(double.IsNaN((await settings.GetWindowPlacementAsync()).Left));

        await settings.SetTestModeAsync(true);
        await settings.SetSyncIntervalMinutesAsync(15);
        await settings.SetAiSummarizationEnabledAsync(false);
        // The fractional part of the height survives the round trip, as checked below.
        await settings.SetReplyPanelHeightAsync(412.5);
        await settings.SetWindowPlacementAsync(10, 20, 800.5, 600, "Maximized");
        Assert.True(await settings.IsTestModeAsync());
        Assert.Equal(15, await settings.GetSyncIntervalMinutesAsync());
        Assert.False(await settings.GetAiSummarizationEnabledAsync());
        // Switching summarization off leaves classification at its default of on.
        Assert.True(await settings.GetAiClassificationEnabledAsync());
        Assert.Equal(412.5, await settings.GetReplyPanelHeightAsync());
        Assert.Equal((10d, 20d, 800.5, 600d, "Maximized"), await settings.GetWindowPlacementAsync());

        // Out-of-range values fall back instead of being clamped.
        await settings.SetReplyPanelHeightAsync(40);
        await settings.SetReaderFontSizeAsync(99);
        // A height of 40 reads back as the default 300, and a font size of 99 reads back as the
        // default 14.
        Assert.Equal(300, await settings.GetReplyPanelHeightAsync());
        Assert.Equal(14, await settings.GetReaderFontSizeAsync());
        // A missing key returns the default the caller passes in.
        Assert.Equal(7.5m, await settings.GetDecimalAsync("Missing", 7.5m));

        // A key keeps the category it was created with.
        await settings.SetAsync("SyncIntervalMinutes", "30", "Other");
        var repo = new SettingsRepository(db);
        // SetSyncIntervalMinutesAsync created this key under Sync. The later set updates the value
        // but not the category, so the Other category stays empty.
        Assert.Contains(await repo.GetByCategoryAsync("Sync"), s => s.Key == "SyncIntervalMinutes" && s.Value == "30");
        Assert.Empty(await repo.GetByCategoryAsync("Other"));
    }

    [Fact]
    public async Task Spam_lists_match_by_address_and_domain_per_account_and_refuse_duplicates()
    {
        await using var db = _testDb.Create();
        var accounts = new MailAccountRepository(db);
        var a1 = NewAccount("een@example.org");
        var a2 = NewAccount("twee@example.org");
        await accounts.AddAsync(a1);
        await accounts.AddAsync(a2);
        var repo = new SpamRepository(db);
        // None of the calls below may use messageService, which is passed as null.
        var spam = new SpamService(repo, new MailRepository(db), new MailFolderRepository(db), accounts,
            messageService: null!, NullLogger<SpamService>.Instance);

        await spam.AddTrustedAsync("partner.nl", isDomain: true, accountId: null);
        await spam.AddTrustedAsync("klant@firma.nl", isDomain: false, accountId: a1.Id);
        await spam.AddBlockedAsync("spam.biz", isDomain: true, accountId: a1.Id);
        await spam.AddBlockedAsync("klant@firma.nl", isDomain: false, accountId: a1.Id);
        // Adding the same address a second time creates no new row, so account a1 ends with two
        // blocked entries.
        await spam.AddBlockedAsync("klant@firma.nl", isDomain: false, accountId: a1.Id);

        // A global entry (null account) matches a sender at that domain for any account.
        Assert.True(await repo.IsTrustedAsync("iemand@partner.nl", a2.Id));
        Assert.True(await repo.IsTrustedAsync("klant@firma.nl", a1.Id));
        Assert.False(await repo.IsTrustedAsync("klant@firma.nl", a2.Id));
        // Domain matching is exact: a domain that merely ends in the listed text does not match.
        Assert.False(await repo.IsTrustedAsync("iemand@subpartner.nl", a1.Id));
        Assert.True(await repo.IsBlockedAsync("x@spam.biz", a1.Id));
        Assert.False(await repo.IsBlockedAsync("x@spam.biz", a2.Id));
        // A null account id does not match entries that belong to one account.
        Assert.False(await repo.IsBlockedAsync("x@spam.biz", null));

        Assert.Empty(await spam.GetBlockedSendersAsync(a2.Id));
        var blocked = await spam.GetBlockedSendersAsync(a1.Id);
        Assert.Equal(2, blocked.Count);
        // Without an account id, both trusted entries are listed. For a2 only the global entry
        // applies.
        Assert.Equal(2, (await spam.GetTrustedSendersAsync()).Count);
        Assert.Single(await spam.GetTrustedSendersAsync(a2.Id));

        // Once the domain entry is removed, no entry blocks that sender any more.
        await spam.RemoveBlockedAsync(blocked.Single(b => b.IsDomain).Id);
        Assert.False(await repo.IsBlockedAsync("x@spam.biz", a1.Id));
    }

    [Fact]
    public async Task Ai_usage_totals_per_provider_and_budget_warnings_once_per_month_and_level()
    {
        await using var db = _testDb.Create();
        var now = DateTime.UtcNow;
        // Three requests fall in this month and one in the previous month. The failed request has
        // no cost.
        db.AiRequests.AddRange(
            new AiRequest { AiProvider = "anthropic", AiModel = "m", Success = true, InputTokens = 100, OutputTokens = 50, EstimatedCostCents = 40.5m },
            new AiRequest { AiProvider = "anthropic", AiModel = "m", Success = false, EstimatedCostCents = null },
            new AiRequest { AiProvider = "openai", AiModel = "m", Success = true, InputTokens = 10, OutputTokens = 5, EstimatedCostCents = 20m },
            new AiRequest { AiProvider = "openai", AiModel = "m", Success = true, EstimatedCostCents = 500m, CreatedAt = now.AddMonths(-1) });
        await db.SaveChangesAsync();

        var settings = new ApplicationSettingsService(new SettingsRepository(db));
        var notifications = new RecordingNotifications();
        var usage = new AiUsageService(new AiUsageRepository(db), notifications, settings, NullLogger<AiUsageService>.Instance);

        var monthly = await usage.GetMonthlyUsageAsync(now.Year, now.Month);
        var anthropic = monthly.Single(u => u.Provider == "anthropic");
        // Both anthropic requests count toward the total but only one succeeded. Tokens and cost
        // come from the successful one, and the null cost adds nothing.
        Assert.Equal((2, 1, 100L, 50L, 40.5m),
            (anthropic.TotalRequests, anthropic.SuccessfulRequests, anthropic.TotalInputTokens, anthropic.TotalOutputTokens, anthropic.TotalCostCents));
        // The current month totals 40.5 + 20 = 60.5 cents. Last month's 500 is excluded.
        Assert.Equal(60.5m, await usage.GetCurrentMonthTotalCentsAsync());

        // With a budget of 100 cents, a spend of 60.5 gives no warning.
        await settings.SetAsync("AiMonthlyBudgetCents", "100");
        await usage.CheckBudgetAsync();
        Assert.Empty(notifications.Shown);

        db.AiRequests.Add(new AiRequest { AiProvider = "openai", AiModel = "m", Success = true, EstimatedCostCents = 20m });
        await db.SaveChangesAsync();
        // At 80.5 cents the near-budget warning appears, and checking a second time in the same
        // month adds nothing.
        await usage.CheckBudgetAsync();
        await usage.CheckBudgetAsync();
        Assert.Equal([(NotificationType.BudgetWarning, "AI-budget bijna op")], notifications.Shown);

        db.AiRequests.Add(new AiRequest { AiProvider = "openai", AiModel = "m", Success = true, EstimatedCostCents = 20m });
        await db.SaveChangesAsync();
        // At 100.5 cents the limit is passed. This adds one limit notification, again only once,
        // for two notifications in total.
        await usage.CheckBudgetAsync();
        await usage.CheckBudgetAsync();
        Assert.Equal(2, notifications.Shown.Count);
        Assert.Equal("AI-budgetlimiet bereikt", notifications.Shown[1].Title);
    }

    [Fact]
    public async Task Accounts_and_folders_follow_their_soft_and_hard_delete_and_lookup_rules()
    {
        await using var db = _testDb.Create();
        var accounts = new MailAccountRepository(db);
        var folders = new MailFolderRepository(db);
        var a1 = NewAccount("een@example.org");
        var a2 = NewAccount("twee@example.org");
        await accounts.AddAsync(a1);
        await accounts.AddAsync(a2);
        await folders.AddAsync(new MailFolder { AccountId = a1.Id, Name = "INBOX", FolderType = FolderType.Inbox });
        await folders.AddAsync(new MailFolder { AccountId = a2.Id, Name = "INBOX", FolderType = FolderType.Inbox });

        // A path is looked up within one account.
        Assert.Equal(a2.Id, (await folders.GetByPathAsync(a2.Id, "INBOX"))!.AccountId);
        Assert.Null(await folders.GetByPathAsync(a1.Id, "Archief"));

        // The soft delete is checked through a fresh context, so no tracked copy answers the
        // queries.
        await accounts.SoftDeleteAsync(a2.Id);
        await using (var fresh = _testDb.Create())
        {
            var repo = new MailAccountRepository(fresh);
            Assert.Equal([a1.Id], (await repo.GetAllActiveAsync()).Select(a => a.Id));
            Assert.Null(await repo.GetByIdAsync(a2.Id));
            // GetByIdAsync loads the account together with its Folders.
            Assert.Single((await repo.GetByIdAsync(a1.Id)).Folders);
            // The folders of a deleted account stay.
            Assert.Single(await new MailFolderRepository(fresh).GetByAccountAsync(a2.Id));
        }

        var inbox = await folders.GetByPathAsync(a1.Id, "INBOX");
        // Deleting a folder removes the row. The second call, on an id that no longer exists, must
        // not throw.
        await folders.DeleteAsync(inbox!.Id);
        await folders.DeleteAsync(inbox.Id);
        Assert.Empty(await folders.GetByAccountAsync(a1.Id));
    }

    [Fact]
    public async Task Messages_and_drafts_follow_their_soft_delete_and_lookup_rules()
    {
        await using var db = _testDb.Create();
        var (folder, otherInbox) = await AddTwoInboxesAsync(db);
        var accountId = folder.AccountId;
        var messages = new MailRepository(db);
        // DateSent grows with the uid, so a higher uid means a newer message.
        MailMessage Msg(long uid, bool read) => new()
        {
            AccountId = accountId, FolderId = folder.Id, ImapUid = uid, UidValidity = 7, IsRead = read,
            DateSent = DateTime.UtcNow.AddMinutes(uid)
        };
        await messages.AddRangeAsync([Msg(1, false), Msg(2, true), Msg(3, false)]);

        Assert.True(await messages.ExistsAsync(folder.Id, 2, 7));
        // Existence is keyed on folder, uid and UidValidity together, so a different UidValidity
        // counts as a different message.
        Assert.False(await messages.ExistsAsync(folder.Id, 2, 8));
        // Pages are newest first and numbered from 1: page 1 with size 2 gives uids 3 and 2, and
        // page 2 gives uid 1.
        Assert.Equal([3L, 2L], (await messages.GetByFolderAsync(folder.Id, 1, 2)).Select(m => m.ImapUid));
        Assert.Equal([1L], (await messages.GetByFolderAsync(folder.Id, 2, 2)).Select(m => m.ImapUid));
        // The count is keyed by folder id; uids 1 and 3 are the unread ones.
        Assert.Equal(2, (await messages.CountUnreadByFolderAsync(accountId))[folder.Id]);

        var first = await messages.GetByImapUidAsync(folder.Id, 1, 7);
        await messages.SoftDeleteAsync(first!.Id);
        // A soft-deleted message is hidden from GetByIdAsync and left out of the unread count,
        // which drops to 1.
        Assert.Null(await messages.GetByIdAsync(first.Id));
        Assert.Equal(1, await messages.CountUnreadAsync(accountId));
        // Sync still sees the deleted message, so it is not fetched again.
        Assert.True(await messages.ExistsAsync(folder.Id, 1, 7));

        var drafts = new DraftRepository(db);
        var third = await messages.GetByImapUidAsync(folder.Id, 3, 7);
        // Two drafts exist for one message, one sent and one ready, and only the ready one counts
        // as active.
        var sent = new Draft { AccountId = accountId, OriginalMessageId = third!.Id, Status = DraftStatus.Sent };
        var ready = new Draft { AccountId = accountId, OriginalMessageId = third.Id, Status = DraftStatus.Ready };
        await drafts.AddAsync(sent);
        await drafts.AddAsync(ready);
        // A draft in the other account must not change this account's counts.
        await drafts.AddAsync(new Draft { AccountId = otherInbox.AccountId, Status = DraftStatus.Ready });

        Assert.Equal(ready.Id, (await drafts.GetActiveForMessageAsync(third.Id))!.Id);
        Assert.Equal(1, await drafts.CountReadyAsync(accountId));
        Assert.Single(await drafts.GetByAccountAsync(accountId, DraftStatus.Sent));

        await drafts.SoftDeleteAsync(ready.Id);
        // Soft-deleting an unknown id is ignored.
        await drafts.SoftDeleteAsync(12345);
        Assert.Null(await drafts.GetActiveForMessageAsync(third.Id));
        // Unlike messages, soft-deleted drafts are still returned by GetByIdAsync, with Status set
        // to Deleted as well as the flag.
        var deleted = await drafts.GetByIdAsync(ready.Id);
        Assert.True(deleted.IsDeleted);
        Assert.Equal(DraftStatus.Deleted, deleted.Status);
        Assert.Equal(0, await drafts.CountReadyAsync(accountId));
    }

    [Fact]
    public async Task Search_finds_subject_sender_and_text_of_stored_mail_after_a_rebuild()
    {
        await using var db = _testDb.Create();
        var (folder, otherFolder) = await AddTwoInboxesAsync(db);
        var accountId = folder.AccountId;
        var messages = new MailRepository(db);
        MailMessage Msg(MailFolder f, long uid, string subject, string sender, string body) => new()
        {
            AccountId = f.AccountId, FolderId = f.Id, ImapUid = uid, Subject = subject, SenderAddress = sender,
            SenderDisplayName = sender.Split('@')[0], BodyText = body, DateSent = DateTime.UtcNow
        };
        var quote = Msg(folder, 1, "Offerte keukenrenovatie", "jan@bouw.nl", "Zie de bijlage.");
        var meeting = Msg(folder, 2, "Vergadering", "karin@firma.nl", "We bespreken de offerte morgen.");
        var deleted = Msg(folder, 3, "Oude offerte", "jan@bouw.nl", "Vervallen.");
        var elsewhere = Msg(otherFolder, 4, "Offerte", "piet@elders.nl", "Andere klant.");
        await messages.AddRangeAsync([quote, meeting, deleted, elsewhere]);
        await messages.SoftDeleteAsync(deleted.Id);

        var search = new SqliteSearchService(db);
        // No rebuild has run yet, so this first search builds the index. The query word only has
        // to be a prefix of a word in the subject.
        Assert.Equal([quote.Id], (await search.SearchAsync(new MessageSearchQuery("keuken"))).Select(r => r.MessageId));

        await search.RebuildIndexAsync();
        // The soft-deleted message is left out of the rebuilt index. Every other message with the
        // word in its subject or body matches, across both accounts.
        var all = await search.SearchAsync(new MessageSearchQuery("offerte"));
        Assert.Equal([quote.Id, meeting.Id, elsewhere.Id], all.Select(r => r.MessageId).Order());
        // Matching ignores case, and the account filter drops the other account's message.
        Assert.Equal([quote.Id, meeting.Id],
            (await search.SearchAsync(new MessageSearchQuery("OFFERTE", accountId))).Select(r => r.MessageId).Order());
        // The display name, taken from the address's local part, is searchable through the Sender
        // column.
        var bySender = Assert.Single(await search.SearchAsync(new MessageSearchQuery("karin")));
        Assert.Equal((meeting.Id, folder.Id, "Vergadering"), (bySender.MessageId, bySender.FolderId, bySender.Subject));
        // Every word must match, and the stray quote is escaped rather than breaking the query.
        // The second word occurs only in the deleted message, so nothing is found.
        Assert.Empty(await search.SearchAsync(new MessageSearchQuery("offerte \"vervallen")));

        // A message stored after the build is found once the index is rebuilt.
        var later = Msg(folder, 5, "Nieuwe offerte", "jan@bouw.nl", "Tweede versie.");
        await messages.AddAsync(later);
        // The new message is missing until the next RebuildIndexAsync.
        Assert.DoesNotContain(later.Id, (await search.SearchAsync(new MessageSearchQuery("tweede"))).Select(r => r.MessageId));
        await search.RebuildIndexAsync();
        Assert.Equal([later.Id], (await search.SearchAsync(new MessageSearchQuery("tweede"))).Select(r => r.MessageId));
    }

    [Fact]
    public async Task Job_queue_hands_out_due_jobs_in_order_and_cancels_pending_ones()
    {
        // The queue is resolved from a service provider built over the same test database.
        await using var services = _testDb.Services();
        var queue = services.GetRequiredService<IAiJobQueue>();
        var now = DateTime.UtcNow;
        // Jobs are enqueued out of schedule order, and the one due in an hour is not handed out
        // yet.
        var later = new AiJob { JobType = AiTaskType.Summarize, ScheduledAt = now.AddHours(1) };
        var second = new AiJob { JobType = AiTaskType.Summarize, ScheduledAt = now.AddMinutes(-1) };
        var first = new AiJob { JobType = AiTaskType.Classify, ScheduledAt = now.AddMinutes(-2) };
        var cancelled = new AiJob { JobType = AiTaskType.CreateDraft, ScheduledAt = now.AddMinutes(-3) };
        foreach (var job in new[] { later, second, first, cancelled })
            await queue.EnqueueAsync(job);

        // Enqueueing wakes a waiting worker.
        Assert.True(await services.GetRequiredService<AiJobQueue>().WaitForWorkAsync(TimeSpan.Zero));
        // All four jobs count as pending before any cancel or dequeue.
        Assert.Equal(4, await queue.GetPendingCountAsync());

        await queue.CancelAsync(cancelled.Id);
        // Due jobs come out in order of oldest ScheduledAt first. The cancelled job is the oldest
        // but is skipped.
        Assert.Equal(first.Id, (await queue.DequeueAsync())!.Id);
        Assert.Equal(second.Id, (await queue.DequeueAsync())!.Id);
        // Only the future job remains. It is not due yet, so DequeueAsync returns null while the
        // job still counts as pending.
        Assert.Null(await queue.DequeueAsync());
        Assert.Equal(1, await queue.GetPendingCountAsync());

        // A job already handed out cannot be cancelled any more.
        await queue.CancelAsync(first.Id);
        await using var db = _testDb.Create();
        // The handed-out job stays Running, while the job cancelled before dequeue is Cancelled.
        Assert.Equal(AiJobStatus.Running, (await db.AiJobs.FindAsync(first.Id))!.Status);
        Assert.Equal(AiJobStatus.Cancelled, (await db.AiJobs.FindAsync(cancelled.Id))!.Status);
    }
}
