/*
 * Builds a complete service container for each test over its own SQLite file from TestDb. It
 * registers the application, infrastructure, mail and AI modules and adds a notification recorder.
 * The constructor then points both AI base URLs at AiApiUrl and stores a key for each provider.
 * Some helpers go through the services inside a scope, while AddAccountAsync, AddMessageAsync and
 * AddJobAsync write entities straight to the database with a fresh context. StartWorkerAsync and
 * WaitUntilDoneAsync let a test run queued AI jobs and poll until they settle. Dispose releases
 * the container before the file is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SmartMail.AI;
using SmartMail.AI.Pipeline;
using SmartMail.Application;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Infrastructure;
using SmartMail.Mail;
using SmartMail.Persistence;

namespace SmartMail.Tests;

/// <summary>
/// The services as the programs register them, over a database of the test's own, with the AI
/// providers pointed at the stand-in (AI_API_URL, started by test.sh) and keys for both.
/// </summary>
public sealed class TestApp : IDisposable
{
    /// <summary>
    /// An environment variable overrides the address, which otherwise defaults to a loopback port.
    /// </summary>
    public static string AiApiUrl => Environment.GetEnvironmentVariable("AI_API_URL") ?? "http://127.0.0.1:18431";

    /// <summary>The mail-server stand-in's address and its one user (stubs/mailserver).</summary>
    public static string MailHost => Environment.GetEnvironmentVariable("MAIL_HOST") ?? "127.0.0.1";
    /// <summary>
    /// CreateMailAccountAsync sends these as the login for both IMAP and SMTP.
    /// </summary>
    public static string MailUser => Environment.GetEnvironmentVariable("MAIL_USER") ?? "piet@example.org";
    public static string MailPassword => Environment.GetEnvironmentVariable("MAIL_PASSWORD") ?? "geheim-wachtwoord";

    public TestDb Db { get; }
    /// <summary>
    /// The recorder is created up front so the same instance can be registered as a singleton and
    /// inspected by tests.
    /// </summary>
    public RecordingNotifications Notifications { get; } = new();
    public ServiceProvider Services { get; }

    public TestApp(string? databasePath = null)
    {
        Db = new TestDb(databasePath);
        // The recorder is registered last, so it wins over any earlier INotificationService
        // registration when resolved singly.
        Services = Db.Services(s => s.AddApplicationServices().AddInfrastructure().AddMailServices().AddAiServices()
            .AddSingleton<INotificationService>(Notifications));
        using var scope = Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        // Constructors cannot await, and GetAwaiter().GetResult() rethrows a failure as-is rather
        // than wrapped in an AggregateException.
        settings.SetAsync("AnthropicBaseUrl", AiApiUrl, "AI").GetAwaiter().GetResult();
        settings.SetAsync("OpenAiBaseUrl", AiApiUrl, "AI").GetAwaiter().GetResult();
        var secrets = Services.GetRequiredService<ISecretStore>();
        secrets.StoreAsync("SmartMail/ai/anthropic", "test-sleutel-anthropic").GetAwaiter().GetResult();
        secrets.StoreAsync("SmartMail/ai/openai", "test-sleutel-openai").GetAwaiter().GetResult();
    }

    public T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Each call gets its own scope, disposed after the action completes, so scoped services are
    /// not shared between calls.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task InScopeAsync(Func<IServiceProvider, Task> action)
        => InScopeAsync(async sp => { await action(sp); return true; });

    /// <summary>An account for the mail-server stand-in's user, created through AccountService.</summary>
    public Task<MailAccount> CreateMailAccountAsync(string? signature = "<p>-- Piet Jansen</p>", string? smtpPassword = null)
        => InScopeAsync(sp => sp.GetRequiredService<AccountService>().CreateAccountAsync(new CreateAccountRequest(
            "Werk", "Piet Jansen", MailUser, MailHost, 143, false, MailUser, MailPassword,
            MailHost, 25, SmtpSecurity.None, MailUser, smtpPassword ?? MailPassword, signature)));

    /// <summary>Stores an account with an inbox and a sent folder.</summary>
    public async Task<(MailAccount Account, MailFolder Inbox, MailFolder Sent)> AddAccountAsync(string? provider = null)
    {
        // Rows go in directly, bypassing the services, so no mail server is contacted.
        await using var db = Db.Create();
        var account = new MailAccount
        {
            Name = "Werk", DisplayName = "Piet Jansen", EmailAddress = "piet@example.org",
            DefaultSignature = "-- \nPiet Jansen", ActiveAiProvider = provider
        };
        db.MailAccounts.Add(account);
        // The account is saved first so its generated Id exists before the folders reference it.
        await db.SaveChangesAsync();
        var inbox = new MailFolder { AccountId = account.Id, Name = "INBOX", FolderType = FolderType.Inbox };
        var sent = new MailFolder { AccountId = account.Id, Name = "Sent", FolderType = FolderType.Sent };
        db.MailFolders.AddRange(inbox, sent);
        await db.SaveChangesAsync();
        return (account, inbox, sent);
    }

    public async Task<MailMessage> AddMessageAsync(MailFolder folder, string sender, string subject, string body,
        params MessageAttachment[] attachments)
    {
        await using var db = Db.Create();
        var message = new MailMessage
        {
            AccountId = folder.AccountId, FolderId = folder.Id, ImapUid = Random.Shared.NextInt64(1, 1_000_000),
            SenderAddress = sender, SenderDisplayName = sender.Split('@')[0], Subject = subject, BodyText = body,
            DateSent = DateTime.UtcNow, HasAttachments = attachments.Length > 0, Attachments = attachments
        };
        db.MailMessages.Add(message);
        await db.SaveChangesAsync();
        return message;
    }

    public async Task<AiJob> AddJobAsync(int messageId, AiTaskType type)
    {
        await using var db = Db.Create();
        var job = new AiJob { MessageId = messageId, JobType = type };
        db.AiJobs.Add(job);
        await db.SaveChangesAsync();
        return job;
    }

    /// <summary>The AI job worker as the desktop hosts it, over these services.</summary>
    public async Task<AiJobWorker> StartWorkerAsync()
    {
        // The worker is built by hand from the root queue and scope factory, and StartAsync sets
        // it running in the background.
        var worker = new AiJobWorker(Services.GetRequiredService<AiJobQueue>(),
            Services.GetRequiredService<IServiceScopeFactory>(), NullLogger<AiJobWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        return worker;
    }

    public async Task WaitUntilDoneAsync(IReadOnlyList<AiJob> jobs)
    {
        // 300 passes with 100 ms pauses give roughly 30 seconds, plus query time, before the test
        // fails.
        for (var i = 0; i < 300; i++)
        {
            // A new context on each pass reads statuses fresh rather than from entities tracked
            // earlier.
            await using var db = Db.Create();
            var ids = jobs.Select(j => j.Id).ToList();
            // Any status other than Pending or Running counts as finished, failures included. An
            // empty job list passes at once.
            if (await db.AiJobs.Where(j => ids.Contains(j.Id))
                    .AllAsync(j => j.Status != AiJobStatus.Pending && j.Status != AiJobStatus.Running))
                return;
            await Task.Delay(100);
        }
        Xunit.Assert.Fail("De AI-jobs zijn niet op tijd afgerond.");
    }

    public void Dispose()
    {
        // The container goes first so its contexts release the database before TestDb deletes the
        // file.
        Services.Dispose();
        Db.Dispose();
    }
}

/// <summary>
/// Records the type and title of each notification in the order shown and drops the message text.
/// Unread is always empty, and marking as read does nothing.
/// </summary>
public sealed class RecordingNotifications : INotificationService
{
    public List<(NotificationType Type, string Title)> Shown { get; } = [];

    public Task ShowAsync(NotificationType type, string title, string message, CancellationToken ct = default)
    {
        Shown.Add((type, title));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<Notification>> GetUnreadAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Notification>>([]);

    public Task MarkReadAsync(int notificationId, CancellationToken ct = default) => Task.CompletedTask;
}
