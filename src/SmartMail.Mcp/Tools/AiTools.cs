/*
 * Exposes four MCP tools that run AI work on stored mail: classifying a message, summarizing a
 * message, drafting a reply that is saved as a Draft row, and re-running style analysis for an
 * account. Each tool loads the message or account through the repositories, picks the AI provider
 * from the account and the account's active model with a hard-coded fallback, calls the provider,
 * then writes an audit entry before returning an McpResponse string. The two tools not marked
 * ReadOnly first ask McpPermissionService for Write level and stop on test mode or denial. The
 * reply tool writes its draft through a MailDbContext taken from a fresh scope of the injected
 * IServiceProvider.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using SmartMail.AI;
using SmartMail.AI.Security;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using SmartMail.Persistence;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace SmartMail.Mcp.Tools;

/// <summary>
/// Dependencies come through the primary constructor; serviceProvider is kept so that MailDbContext
/// and IStyleProfileStore can be resolved per call rather than held by the tool class.
/// </summary>
[McpServerToolType]
public class AiTools(
    IMailRepository messageRepo,
    IMailAccountRepository accountRepo,
    IAiProviderFactory providerFactory,
    IStyleAnalysisService styleAnalysis,
    McpPermissionService permissions,
    IAuditLogger audit,
    IServiceProvider serviceProvider)
{
    [McpServerTool(Name = "ai.classify", ReadOnly = true)]
    [Description("Classificeert een bericht via AI.")]
    public async Task<string> AiClassify(
        [Description("ID van het bericht")] int messageId,
        CancellationToken ct = default)
    {
        var msg = await messageRepo.GetByIdAsync(messageId, ct);
        if (msg is null) return McpResponse.NotFound("Bericht", messageId);

        // A missing account does not stop classification: the provider falls back to the one named
        // by the string and the model to the fixed fallback, so the tool still answers for a
        // message whose account is gone.
        var account = await accountRepo.GetByIdAsync(msg.AccountId, ct);
        var provider = account is not null ? providerFactory.GetProviderForAccount(account) : providerFactory.GetProvider("Anthropic");
        var model = account?.ActiveAiModel ?? "claude-haiku-4-5-20251001";

        // Subject and sender go in both as plain fields and again through SafeMailContentWrapper,
        // which is the only route by which the body reaches the provider; the final argument is an
        // empty collection.
        var result = await provider.ClassifyAsync(
            new ClassificationRequest(
                msg.Subject ?? string.Empty,
                msg.SenderAddress ?? string.Empty,
                msg.SenderDisplayName,
                SafeMailContentWrapper.Wrap(msg.Subject, msg.SenderAddress, msg.SenderDisplayName, msg.BodyText, 3000),
                msg.DateSent,
                []),
            model, ct);

        await audit.LogAsync(AuditActor.Mcp, "ai.classify", AuditResult.Success, RiskLevel.Low, "MailMessage", messageId, ct: ct);

        // Enum results are turned into strings so the JSON carries names rather than numbers;
        // secondaryClassification stays null when the provider gives none.
        return McpResponse.Ok(new
        {
            messageId,
            primaryClassification = result.PrimaryClassification.ToString(),
            secondaryClassification = result.SecondaryClassification?.ToString(),
            confidence = result.ConfidenceScore,
            priority = result.Priority.ToString(),
            needsReply = result.NeedsReply.ToString(),
            promptInjectionRisk = result.IsPromptInjectionRisk,
            reasoning = result.Reasoning,
        });
    }

    [McpServerTool(Name = "ai.summarize", ReadOnly = true)]
    [Description("Maakt een AI-samenvatting van een bericht of thread.")]
    public async Task<string> AiSummarize(
        [Description("ID van het bericht (of null als threadId opgegeven is)")] int? messageId = null,
        [Description("ID van de thread (optioneel)")] int? threadId = null,
        CancellationToken ct = default)
    {
        // At least one id is required; when both are given, messageId wins because it is tested
        // first.
        if (!messageId.HasValue && !threadId.HasValue)
            return McpResponse.ValidationError("Geef messageId of threadId op.");

        string subject;
        string bodyText;
        int accountId;

        if (messageId.HasValue)
        {
            var msg = await messageRepo.GetByIdAsync(messageId.Value, ct);
            if (msg is null) return McpResponse.NotFound("Bericht", messageId.Value);
            subject = msg.Subject ?? string.Empty;
            bodyText = msg.BodyText;
            accountId = msg.AccountId;
        }
        else
        {
            // Only the messageId path produces a summary; a threadId given alone ends here with a
            // validation error.
            return McpResponse.ValidationError("Thread-samenvatting nog niet ondersteund via MCP. Gebruik messageId.");
        }

        var account = await accountRepo.GetByIdAsync(accountId, ct);
        var provider = account is not null ? providerFactory.GetProviderForAccount(account) : providerFactory.GetProvider("Anthropic");
        var model = account?.ActiveAiModel ?? "claude-haiku-4-5-20251001";

        var result = await provider.SummarizeAsync(new SummaryRequest(subject, bodyText), model, ct);

        await audit.LogAsync(AuditActor.Mcp, "ai.summarize", AuditResult.Success, RiskLevel.Low, messageId.HasValue ? "MailMessage" : "MailThread", messageId ?? threadId, ct: ct);

        return McpResponse.Ok(new { messageId, threadId, summary = result.SummaryText, summaryType = result.SummaryType });
    }

    [McpServerTool(Name = "ai.create_reply")]
    [Description("Genereert een AI-antwoordconcept voor een bericht. (Niveau 2)")]
    public async Task<string> AiCreateReply(
        [Description("ID van het bericht")] int messageId,
        [Description("Aanvullende instructie voor de AI (optioneel)")] string? instruction = null,
        CancellationToken ct = default)
    {
        // Permission is checked before any lookup, so a blocked call reads nothing and calls no
        // provider; test mode gets its own response and every other non-Allowed result maps to
        // PermissionDenied.
        var check = await permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (check == McpPermissionCheck.TestModeBlocked) return McpResponse.TestModeBlocked("ai.create_reply");
        if (check != McpPermissionCheck.Allowed) return McpResponse.PermissionDenied("ai.create_reply");

        var msg = await messageRepo.GetByIdAsync(messageId, ct);
        if (msg is null) return McpResponse.NotFound("Bericht", messageId);

        var account = await accountRepo.GetByIdAsync(msg.AccountId, ct);
        // Unlike the read-only tools, a reply needs the account for its display name, address and
        // signature, so a missing account ends the call instead of falling back.
        if (account is null) return McpResponse.NotFound("Account", msg.AccountId);

        var provider = providerFactory.GetProviderForAccount(account);
        // Drafting has its own fallback model, separate from the one used by classify and
        // summarize.
        var model = account.ActiveAiModel ?? "claude-sonnet-4-6";

        // The style text comes from all stored style files, not from this account alone.
        var styleProfile = await GetStyleProfileAsync(ct);

        var result = await provider.CreateDraftAsync(new DraftRequest(
            msg.Subject ?? string.Empty,
            msg.SenderAddress ?? string.Empty,
            SafeMailContentWrapper.Wrap(msg.Subject, msg.SenderAddress, msg.SenderDisplayName, msg.BodyText, 3000),
            msg.DateSent,
            styleProfile,
            account.DisplayName,
            account.EmailAddress,
            account.DefaultSignature,
            null,
            instruction), model, ct);

        // The scope and its DbContext are disposed when the method returns, after the save and
        // audit have run.
        using var scope = serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();

        // The reply is addressed only to the original sender, stored as a one-element JSON array,
        // and saved as Ready with provider and model recorded alongside the AI's confidence and
        // notes.
        var draft = new Draft
        {
            AccountId = account.Id,
            OriginalMessageId = messageId,
            Subject = result.Subject,
            ToAddressesJson = JsonSerializer.Serialize(new[] { msg.SenderAddress }),
            BodyText = result.BodyText,
            BodyHtml = result.BodyHtml,
            Status = DraftStatus.Ready,
            AiProvider = provider.ProviderName,
            AiModel = model,
            ConfidenceScore = result.ConfidenceScore,
            AiNotes = result.Notes,
        };

        db.Drafts.Add(draft);
        // SaveChangesAsync fills in draft.Id, which both the audit entry and the response use, so
        // the audit must come after the save.
        await db.SaveChangesAsync(ct);

        await audit.LogAsync(AuditActor.Mcp, "ai.create_reply", AuditResult.Success, RiskLevel.Low, "Draft", draft.Id, $"for message {messageId}", ct);

        return McpResponse.Ok(new
        {
            draftId = draft.Id,
            subject = draft.Subject,
            bodyText = draft.BodyText,
            confidence = draft.ConfidenceScore,
            provider = draft.AiProvider,
            model = draft.AiModel,
        });
    }

    [McpServerTool(Name = "ai.analyze_sent_style")]
    [Description("Heranalyseert de schrijfstijl van een account op basis van verzonden berichten. (Niveau 2)")]
    public async Task<string> AiAnalyzeSentStyle(
        [Description("ID van het account")] int accountId,
        [Description("Aantal verzonden berichten te analyseren")] int messageCount = 500,
        CancellationToken ct = default)
    {
        var check = await permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (check == McpPermissionCheck.TestModeBlocked) return McpResponse.TestModeBlocked("ai.analyze_sent_style");
        if (check != McpPermissionCheck.Allowed) return McpResponse.PermissionDenied("ai.analyze_sent_style");

        // The account is fetched only to confirm it exists before analysis runs on the id.
        var account = await accountRepo.GetByIdAsync(accountId, ct);
        if (account is null) return McpResponse.NotFound("Account", accountId);

        await styleAnalysis.AnalyzeAndSaveProfileAsync(accountId, ct);
        await audit.LogAsync(AuditActor.Mcp, "ai.analyze_sent_style", AuditResult.Success, RiskLevel.Low, "MailAccount", accountId, $"count={messageCount}", ct);

        return McpResponse.Ok(new { accountId, message = "Stijlanalyse voltooid." });
    }

    private async Task<string> GetStyleProfileAsync(CancellationToken ct)
    {
        // The store lists each file's versions oldest first, so the last one is the current text.
        var files = await serviceProvider.GetRequiredService<IStyleProfileStore>().GetAllFilesWithVersionsAsync(ct);
        // With no files at all a fixed fallback sentence is returned; files without versions are
        // skipped, so if none has a version the join yields an empty string instead.
        if (files.Count == 0) return "Geen stijlprofiel beschikbaar.";
        return string.Join("\n\n", files.Where(f => f.Versions.Any()).Select(f => $"## {f.FileName}\n{f.Versions.Last().Content}"));
    }
}
