using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SmartMail.Application.Services;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using Xunit;

namespace SmartMail.Tests;

/// <summary>
/// Drives the MCP server program over stdio, as a client would, against a database and mailbox
/// set up through the project's own services, with the mail servers and the AI stand-in running.
/// </summary>
public class McpTests : IAsyncLifetime
{
    private static readonly string Host = TestApp.MailHost;
    private static readonly string User = TestApp.MailUser;
    private static readonly string Password = TestApp.MailPassword;

    /// <summary>
    /// A temporary data folder per test instance holds both the TestApp database and the server
    /// process's data, so tests share no state.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), $"smartmail-mcp-{Guid.NewGuid():N}");
    private TestApp _app = null!;
    private McpClient _client = null!;
    private MailAccount _account = null!;
    private MailMessage _message = null!;
    private string _subject = null!;

    public async Task InitializeAsync()
    {
        // On Unix .NET resolves LocalApplicationData from XDG_DATA_HOME, so with that set to
        // _dataDir the server opens this same database under "SmartMail".
        Directory.CreateDirectory(Path.Combine(_dataDir, "SmartMail"));
        _app = new TestApp(Path.Combine(_dataDir, "SmartMail", "smartmail.db"));

        // One mail with an attachment, sent and synced through the project's services.
        using (var scope = _app.Services.CreateScope())
        {
            _account = await _app.CreateMailAccountAsync();
            _subject = $"Factuur {Guid.NewGuid():N}";
            var file = Path.Combine(_dataDir, "factuur.txt");
            await File.WriteAllTextAsync(file, "Factuurnummer 42, totaal 100 euro.");
            await _app.Get<ComposeService>(scope).SendAsync(new ComposeRequest(_account.Id, [User], [], [], _subject,
                "Hierbij de factuur. Graag betalen binnen dertig dagen.", "<p>Hierbij de factuur.</p>", null, [file]));
            await _app.Get<MailSyncService>(scope).SyncAccountAsync(_account.Id);
        }
        await using (var db = _app.Db.Create())
            _message = await db.MailMessages.Include(m => m.Attachments).SingleAsync(m => m.Subject == _subject);

        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder holding the solution file.
        while (!File.Exists(Path.Combine(root, "SmartMail.slnx")))
            root = Path.GetDirectoryName(root)!;
        // When several builds of the server exist, the most recently written one is used.
        var server = Directory.GetFiles(Path.Combine(root, "src", "SmartMail.Mcp", "bin"), "SmartMail.Mcp.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "SmartMail", Command = "dotnet", Arguments = [server],
            EnvironmentVariables = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = _dataDir, ["HOME"] = _dataDir }
        }));
    }

    public async Task DisposeAsync()
    {
        await _client.DisposeAsync();
        _app.Dispose();
        Directory.Delete(_dataDir, recursive: true);
    }

    private async Task<JsonElement> CallAsync(string tool, object? arguments = null)
    {
        // Serializing the anonymous object and reading it back yields the name-to-value dictionary
        // the client takes, with the property names as written.
        var args = arguments is null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments))!;
        var result = await _client.CallToolAsync(tool, args);
        // Each tool answers with one text block holding a JSON envelope; Clone detaches the
        // element from its JsonDocument.
        return JsonDocument.Parse(((TextContentBlock)result.Content[0]).Text).RootElement.Clone();
    }

    private static JsonElement Data(JsonElement response)
    {
        // The response text becomes the failure message, showing the error when success is false.
        Assert.True(response.GetProperty("success").GetBoolean(), response.ToString());
        return response.GetProperty("data");
    }

    private static string ErrorCode(JsonElement response) => response.GetProperty("error").GetProperty("code").GetString()!;

    private async Task<int> FolderIdAsync(string name)
    {
        await using var db = _app.Db.Create();
        return (await db.MailFolders.SingleAsync(f => f.AccountId == _account.Id && f.Name == name)).Id;
    }

    private async Task<MailMessage> ReloadAsync(int id)
    {
        await using var db = _app.Db.Create();
        return await db.MailMessages.Include(m => m.Folder).SingleAsync(m => m.Id == id);
    }

    /// <summary>Answers the next pending permission request, as the user does in the desktop.</summary>
    private async Task AnswerAsync(PermissionRequestStatus answer)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, for the server to store its request.
        for (var i = 0; i < 100; i++)
        {
            await using var db = _app.Db.Create();
            var request = await db.PermissionRequests.FirstOrDefaultAsync(r => r.Status == PermissionRequestStatus.Pending);
            if (request is not null)
            {
                request.Status = answer;
                request.RespondedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
                return;
            }
            await Task.Delay(100);
        }
        Assert.Fail("Geen toestemmingsverzoek ontvangen.");
    }

    [Fact]
    public async Task Message_tools_read_search_flag_and_move_mail()
    {
        var inbox = await FolderIdAsync("INBOX");
        var listed = Data(await CallAsync("messages.list", new { folderId = inbox, pageSize = 100 }));
        Assert.Contains(listed.GetProperty("items").EnumerateArray(), m => m.GetProperty("subject").GetString() == _subject);
        // [8..] drops the 8 characters of "Factuur ", so the search matches on the GUID alone.
        var found = Data(await CallAsync("messages.search", new { query = _subject[8..], accountId = _account.Id }));
        Assert.Equal(_message.Id, found.GetProperty("items")[0].GetProperty("id").GetInt32());
        var everywhere = Data(await CallAsync("messages.search", new { query = _subject[8..] }));
        Assert.Equal(_message.Id, everywhere.GetProperty("items")[0].GetProperty("id").GetInt32());
        // A whitespace-only query is rejected.
        Assert.Equal("ValidationError", ErrorCode(await CallAsync("messages.search", new { query = " " })));

        var message = Data(await CallAsync("messages.get", new { messageId = _message.Id }));
        Assert.StartsWith("Hierbij de factuur.", message.GetProperty("bodyText").GetString());
        Assert.Equal("NotFound", ErrorCode(await CallAsync("messages.get", new { messageId = 999_999 })));
        var attachments = Data(await CallAsync("messages.get_attachments", new { messageId = _message.Id }));
        Assert.Equal("factuur.txt", attachments.GetProperty("attachments")[0].GetProperty("fileName").GetString());

        // messageIds is a comma-separated string of ids, not an array.
        Data(await CallAsync("messages.mark_read", new { messageIds = $"{_message.Id}" }));
        Assert.True((await ReloadAsync(_message.Id)).IsRead);
        Data(await CallAsync("messages.mark_unread", new { messageIds = $"{_message.Id}" }));
        Assert.False((await ReloadAsync(_message.Id)).IsRead);
        // The unread state is checked on the server as well.
        Assert.False((await MailTests.OnServerAsync("INBOX"))[_subject]);
        Assert.Equal("ValidationError", ErrorCode(await CallAsync("messages.mark_read", new { messageIds = "abc" })));

        Data(await CallAsync("messages.move", new { messageId = _message.Id, destinationFolderId = await FolderIdAsync("Trash") }));
        Assert.Equal(FolderType.Trash, (await ReloadAsync(_message.Id)).Folder.FolderType);
        Data(await CallAsync("messages.mark_handled", new { messageId = _message.Id }));
        Assert.Equal(FolderType.Handled, (await ReloadAsync(_message.Id)).Folder.FolderType);
    }

    [Fact]
    public async Task Folder_tools_create_and_ask_the_user_before_renaming_or_deleting()
    {
        var folders = Data(await CallAsync("folders.list", new { accountId = _account.Id })).GetProperty("folders");
        Assert.Contains(folders.EnumerateArray(), f => f.GetProperty("folderType").GetString() == "Handled");

        var created = Data(await CallAsync("folders.create", new { accountId = _account.Id, name = "Klanten", parentPath = "Relaties" }));
        var folderId = created.GetProperty("id").GetInt32();

        // The call is started but not awaited: the server waits until the pending permission
        // request in the database is answered.
        var rename = CallAsync("folders.rename", new { folderId, newName = "Klanten 2026" });
        await AnswerAsync(PermissionRequestStatus.Approved);
        var renamed = Data(await rename);
        // displayName joins the parent path and the new name with "/".
        Assert.Equal(("Klanten 2026", "Relaties/Klanten 2026"), (renamed.GetProperty("name").GetString(), renamed.GetProperty("displayName").GetString()));

        var delete = CallAsync("folders.delete", new { folderId });
        await AnswerAsync(PermissionRequestStatus.Denied);
        Assert.Equal("PermissionDenied", ErrorCode(await delete));
        await using var db = _app.Db.Create();
        Assert.True(await db.MailFolders.AnyAsync(f => f.Id == folderId));
        // Each guarded call created one request, in order, and the denied delete left the folder
        // in place.
        Assert.Equal([PermissionRequestStatus.Approved, PermissionRequestStatus.Denied],
            await db.PermissionRequests.OrderBy(r => r.Id).Select(r => r.Status).ToListAsync());
    }

    [Fact]
    public async Task Draft_tools_create_update_delete_and_send_only_when_allowed()
    {
        var created = Data(await CallAsync("drafts.create", new
        {
            accountId = _account.Id, to = "klant@firma.nl", subject = "Offerte", bodyText = "Hierbij de offerte.",
        }));
        var draftId = created.GetProperty("id").GetInt32();
        await using (var db = _app.Db.Create())
            Assert.EndsWith("<br><p>-- Piet Jansen</p>", (await db.Drafts.FindAsync(draftId))!.BodyHtml);

        var listed = Data(await CallAsync("drafts.list", new { accountId = _account.Id }));
        Assert.Contains(listed.GetProperty("drafts").EnumerateArray(), d => d.GetProperty("id").GetInt32() == draftId);
        Data(await CallAsync("drafts.update", new { draftId, bodyText = "Hierbij de nieuwe offerte.", subject = "Offerte v2" }));
        var draft = Data(await CallAsync("drafts.get", new { draftId }));
        Assert.Equal(("Offerte v2", "Hierbij de nieuwe offerte."), (draft.GetProperty("subject").GetString(), draft.GetProperty("bodyText").GetString()));

        // Sending over MCP is refused until the setting enables it.
        Assert.Equal("PermissionDenied", ErrorCode(await CallAsync("drafts.send", new { draftId })));
        using (var scope = _app.Services.CreateScope())
            await _app.Get<ApplicationSettingsService>(scope).SetMcpSendMailEnabledAsync(true);
        var toSend = Data(await CallAsync("drafts.create", new
        {
            accountId = _account.Id, to = User, subject = $"Via MCP {Guid.NewGuid():N}", bodyText = "Verstuurd door de agent."
        })).GetProperty("id").GetInt32();
        Data(await CallAsync("drafts.send", new { draftId = toSend }));

        Data(await CallAsync("drafts.delete", new { draftId }));
        await using (var db = _app.Db.Create())
        {
            Assert.True((await db.Drafts.FindAsync(draftId))!.IsDeleted);
            // The sent draft is also flagged deleted.
            Assert.True((await db.Drafts.FindAsync(toSend))!.IsDeleted);
        }
        Assert.Equal("NotFound", ErrorCode(await CallAsync("drafts.get", new { draftId = 999_999 })));
    }

    [Fact]
    public async Task Batch_tools_execute_a_preview_once_and_cancel_another()
    {
        // "x" is not a valid id and is not counted, leaving 1; marking read needs no confirmation.
        var preview = Data(await CallAsync("batch.preview", new { operation = "MarkRead", messageIds = $"{_message.Id},x" }));
        Assert.Equal(1, preview.GetProperty("messageCount").GetInt32());
        Assert.False(preview.GetProperty("requiresConfirmation").GetBoolean());
        var previewId = preview.GetProperty("previewId").GetString();

        var executed = Data(await CallAsync("batch.execute", new { previewId }));
        Assert.Equal(1, executed.GetProperty("executed").GetInt32());
        Assert.True((await ReloadAsync(_message.Id)).IsRead);
        // Executing consumes the preview; running it again finds nothing.
        Assert.Equal("NotFound", ErrorCode(await CallAsync("batch.execute", new { previewId })));
        var unread = Data(await CallAsync("batch.preview", new { operation = "MarkUnread", messageIds = $"{_message.Id}" }));
        Data(await CallAsync("batch.execute", new { previewId = unread.GetProperty("previewId").GetString() }));
        Assert.False((await ReloadAsync(_message.Id)).IsRead);

        var second = Data(await CallAsync("batch.preview", new { operation = "MarkSpam", messageIds = $"{_message.Id}" }))
            .GetProperty("previewId").GetString();
        Data(await CallAsync("batch.cancel", new { previewId = second }));
        // A cancelled preview cannot be executed and changed nothing.
        Assert.Equal("NotFound", ErrorCode(await CallAsync("batch.execute", new { previewId = second })));
        Assert.Equal(FolderType.Inbox, (await ReloadAsync(_message.Id)).Folder.FolderType);
        Assert.Equal("ValidationError", ErrorCode(await CallAsync("batch.preview", new { operation = "Explode", messageIds = "1" })));
    }

    [Fact]
    public async Task Ai_attachment_and_profile_tools_work_through_the_stand_in()
    {
        var classified = Data(await CallAsync("ai.classify", new { messageId = _message.Id }));
        Assert.Equal("Invoice", classified.GetProperty("primaryClassification").GetString());
        var summary = Data(await CallAsync("ai.summarize", new { messageId = _message.Id }));
        Assert.Equal("Hierbij de factuur. Graag betalen binnen dertig dagen.", summary.GetProperty("summary").GetString());
        // Style analysis reads the Sent folder, which the sync filled from the server.
        using (var client = new ImapClient())
        {
            await client.ConnectAsync(Host, 143, false);
            await client.AuthenticateAsync(User, Password);
            var sent = await client.GetFolderAsync("Sent");
            // The message is appended straight to the server's Sent folder, then synced, so style
            // analysis finds it locally.
            await sent.AppendAsync(new MimeKit.MimeMessage(
                [MimeKit.MailboxAddress.Parse(User)], [MimeKit.MailboxAddress.Parse("klant@firma.nl")], "Antwoord",
                new MimeKit.TextPart("plain") { Text = "Hoi Karin,\n\nDank je.\n\nGroeten,\nPiet" }));
            await client.DisconnectAsync(true);
        }
        using (var scope = _app.Services.CreateScope())
            await _app.Get<MailSyncService>(scope).SyncAccountAsync(_account.Id);
        Data(await CallAsync("ai.analyze_sent_style", new { accountId = _account.Id }));
        var profile = Data(await CallAsync("profile.get", new { fileName = "aanhef-en-afsluiting.md" }));
        var content = profile.GetProperty("content").GetString()!;
        Assert.Contains("Aanhef: Hoi", content);

        // A reply follows the saved profile: the stand-in greets with the profile's first greeting.
        var reply = Data(await CallAsync("ai.create_reply", new { messageId = _message.Id, instruction = "Bevestig de betaling" }));
        // The reply must start with the first word after "Aanhef: " in the saved profile, followed
        // by a space.
        Assert.StartsWith(System.Text.RegularExpressions.Regex.Match(content, @"Aanhef: (\S+)").Groups[1].Value + " ",
            reply.GetProperty("bodyText").GetString());
        Assert.Contains("Bevestig de betaling", reply.GetProperty("bodyText").GetString());
        await using (var db = _app.Db.Create())
            Assert.Equal(DraftStatus.Ready, (await db.Drafts.FindAsync(reply.GetProperty("draftId").GetInt32()))!.Status);
        Data(await CallAsync("profile.update", new { fileName = "eigen-regels.md", content = "# Altijd kort" }));
        var files = Data(await CallAsync("profile.get")).GetProperty("files");
        Assert.Contains(files.EnumerateArray(), f => f.GetProperty("fileName").GetString() == "eigen-regels.md");

        var attachmentId = _message.Attachments.Single().Id;
        var list = Data(await CallAsync("attachments.list", new { messageId = _message.Id }));
        Assert.Equal(attachmentId, list.GetProperty("attachments")[0].GetProperty("id").GetInt32());
        // A copy goes into the user's Downloads folder, never elsewhere.
        Data(await CallAsync("attachments.save", new { attachmentId, destinationPath = Path.Combine("opgeslagen", "factuur.txt") }));
        Assert.Equal("Factuurnummer 42, totaal 100 euro.", await File.ReadAllTextAsync(Path.Combine(_dataDir, "Downloads", "opgeslagen", "factuur.txt")));
        var outside = Path.Combine(_dataDir, "elders", "factuur.txt");
        // An absolute path outside Downloads is refused and nothing is written.
        Assert.Equal("ValidationError", ErrorCode(await CallAsync("attachments.save", new { attachmentId, destinationPath = outside })));
        Assert.False(File.Exists(outside));
        var analysis = Data(await CallAsync("attachments.analyze", new { attachmentId }));
        Assert.False(analysis.GetProperty("isRisky").GetBoolean());
        Assert.Contains("Factuurnummer 42", analysis.GetProperty("summary").GetString());
    }

    [Fact]
    public async Task System_tools_list_jobs_the_audit_log_and_permissions()
    {
        // The jobs the sync queued stay pending because no worker runs in these tests.
        var jobs = Data(await CallAsync("jobs.list", new { status = "pending" })).GetProperty("jobs");
        var job = jobs.EnumerateArray().First(j => j.GetProperty("messageId").GetInt32() == _message.Id);
        var jobId = job.GetProperty("id").GetInt32();
        Assert.Equal("Pending", Data(await CallAsync("jobs.get", new { jobId })).GetProperty("status").GetString());
        Assert.Equal("NotFound", ErrorCode(await CallAsync("jobs.get", new { jobId = 999_999 })));

        Assert.False(Data(await CallAsync("permissions.get")).GetProperty("testMode").GetBoolean());
        Data(await CallAsync("messages.get", new { messageId = _message.Id }));
        var entries = Data(await CallAsync("audit.list", new { actor = "Mcp" })).GetProperty("entries");
        // Entries come newest first, and only this test's MCP calls appear because each test has
        // its own database.
        Assert.Equal(["messages.get", "permissions.get", "jobs.get", "jobs.list"],
            entries.EnumerateArray().Select(e => e.GetProperty("action").GetString()));
        Assert.Equal(("Mcp", "MailMessage", _message.Id), (entries[0].GetProperty("actor").GetString(),
            entries[0].GetProperty("objectType").GetString(), entries[0].GetProperty("objectId").GetInt32()));
    }

    [Fact]
    public async Task Test_mode_blocks_every_tool_that_checks_for_it()
    {
        using (var scope = _app.Services.CreateScope())
            await _app.Get<ApplicationSettingsService>(scope).SetTestModeAsync(true);
        // A preview is read-only and still works in test mode.
        var preview = Data(await CallAsync("batch.preview", new { operation = "MarkRead", messageIds = $"{_message.Id}" }))
            .GetProperty("previewId").GetString();

        (string Tool, object Args)[] calls =
        [
            ("drafts.create", new { accountId = _account.Id, to = User, subject = "x", bodyText = "x" }),
            ("drafts.update", new { draftId = 1, bodyText = "x" }),
            ("drafts.delete", new { draftId = 1 }),
            ("drafts.send", new { draftId = 1 }),
            ("folders.create", new { accountId = _account.Id, name = "x" }),
            ("folders.rename", new { folderId = 1, newName = "x" }),
            ("folders.delete", new { folderId = 1 }),
            ("batch.execute", new { previewId = preview }),
            ("messages.move", new { messageId = _message.Id, destinationFolderId = 1 }),
            ("messages.mark_handled", new { messageId = _message.Id }),
            ("ai.create_reply", new { messageId = _message.Id }),
            ("ai.analyze_sent_style", new { accountId = _account.Id }),
            ("attachments.save", new { attachmentId = 1, destinationPath = Path.Combine(_dataDir, "x") }),
            ("profile.update", new { fileName = "x.md", content = "x" }),
        ];
        // Ids of 1 need not exist: test mode is checked before any lookup, so the code is
        // TestModeBlocked, not NotFound.
        foreach (var (tool, args) in calls)
            Assert.Equal((tool, "TestModeBlocked"), (tool, ErrorCode(await CallAsync(tool, args))));
        Assert.True(Data(await CallAsync("permissions.get")).GetProperty("testMode").GetBoolean());
        await using var db = _app.Db.Create();
        // Blocked tools never reach the point of asking the user for permission.
        Assert.False(await db.PermissionRequests.AnyAsync());
    }
}
