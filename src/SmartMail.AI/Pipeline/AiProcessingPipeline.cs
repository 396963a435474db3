/*
 * Runs one queued AI job, looked up by id, against a mail message. ProcessAsync opens a DI scope,
 * loads the job, its message with attachments and the account, and picks a provider: the account
 * setting first, then the application setting, then "anthropic". It reads that provider's API key
 * and marks the job Running. RunPipelineAsync then applies the rule engine, checks for prompt
 * injection and sends the job to one task method by job type. Each task method skips work that is
 * already stored, calls the provider, saves the result, records usage in a finally block and
 * rethrows failures, so ProcessAsync can schedule a retry or mark the job Failed.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;
using SmartMail.AI.Security;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using SmartMail.Persistence;

namespace SmartMail.AI.Pipeline;

/// <summary>
/// One scoped MailDbContext and one tracked AiJob pass through every step. CreateDraftAsync writes
/// Status, ScheduledAt and DraftId on the job, and ProcessAsync reads the status back and saves the
/// job.
/// </summary>
public class AiProcessingPipeline
{
    private readonly MailRuleEngine _ruleEngine;
    private readonly IPromptInjectionDetector _injectionDetector;
    private readonly IAiProviderFactory _providerFactory;
    private readonly IAiUsageTracker _usageTracker;
    /// <summary>
    /// Root provider. ProcessAsync creates a scope from it for each job, and ApplyRuleActionAsync
    /// and CreateDraftAsync resolve their services directly from it.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<AiProcessingPipeline> _logger;

    /// <summary>
    /// CreateDraftAsync postpones a draft job once the account has this many Ready, non-deleted
    /// drafts.
    /// </summary>
    private const int MaxBackgroundDrafts = 10;

    public AiProcessingPipeline(
        MailRuleEngine ruleEngine,
        IPromptInjectionDetector injectionDetector,
        IAiProviderFactory providerFactory,
        IAiUsageTracker usageTracker,
        IServiceProvider services,
        ILogger<AiProcessingPipeline> logger)
    {
        _ruleEngine = ruleEngine;
        _injectionDetector = injectionDetector;
        _providerFactory = providerFactory;
        _usageTracker = usageTracker;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// A missing job or message and a missing API key end the call without throwing. Exceptions
    /// raised inside the pipeline are caught and turned into a retry or a failure. Exceptions
    /// raised earlier, such as from the secret store, reach the caller.
    /// </summary>
    public async Task ProcessAsync(int jobId, CancellationToken ct = default)
    {
        // The scope and its DbContext last only for this job. Every entity loaded below is tracked
        // by that context, so each SaveChangesAsync call also stores any change made to the job.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();

        var job = await db.AiJobs.FindAsync([jobId], ct);
        if (job is null)
        {
            _logger.LogWarning("AiJob {Id} niet gevonden in database, overgeslagen", jobId);
            return;
        }
        // Attachments are loaded eagerly because AnalyzeAttachmentsAsync filters msg.Attachments
        // and issues no query of its own.
        MailMessage? message = job.MessageId is not null
            ? await db.MailMessages.Include(m => m.Attachments).FirstOrDefaultAsync(m => m.Id == job.MessageId.Value, ct)
            : null;
        // AnalyzeStyle jobs don't need a message
        if (message is null && job.JobType != AiTaskType.AnalyzeStyle)
        {
            _logger.LogWarning("AiJob {Id}: bericht {MsgId} niet gevonden, job afgebroken", job.Id, job.MessageId);
            job.Status = AiJobStatus.Failed;
            job.LastErrorMessage = "Bericht niet gevonden";
            await db.SaveChangesAsync(ct);
            return;
        }

        // Account stays null for a job without a message. The provider then comes from the
        // application setting, and the CreateDraft branch, which needs an account, is not reached.
        var account = message is not null
            ? await db.MailAccounts.FindAsync([message.AccountId], ct)
            : null;

        // Account-instelling heeft voorrang boven de applicatie-instelling
        // "anthropic" is alleen de technische startstandaard, nooit een hardgecodeerde gebruikerskeuze.
        var providerName = account?.ActiveAiProvider;
        if (string.IsNullOrEmpty(providerName))
        {
            var appSettings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
            providerName = await appSettings.GetAsync("PreferredAiProvider", ct) ?? "anthropic";
        }

        // The secret name and the default models below test for exactly "openai". Any other
        // normalized name uses the anthropic secret and defaults.
        providerName = AiProviderFactory.Normalize(providerName);

        var secretStore = scope.ServiceProvider.GetRequiredService<ISecretStore>();
        var secretName = providerName == "openai" ? "SmartMail/ai/openai" : "SmartMail/ai/anthropic";
        var apiKey = await secretStore.RetrieveAsync(secretName, ct);

        // A missing key marks the job Cancelled and never Failed, and it does not count as a retry.
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogInformation("AiJob {Id}: geen API-sleutel geconfigureerd voor {Provider}, job overgeslagen", job.Id, providerName);
            job.Status = AiJobStatus.Cancelled;
            job.LastErrorMessage = $"Geen {providerName} API-sleutel geconfigureerd";
            await db.SaveChangesAsync(ct);
            return;
        }

        // The provider is fetched only after a key has been found, so a job without a key never
        // touches the factory.
        var provider = _providerFactory.GetProvider(providerName);

        // Running is saved before the AI call starts, so a job that stops partway is left in
        // Running and not Pending.
        job.Status = AiJobStatus.Running;
        job.StartedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);

        try
        {
            await RunPipelineAsync(job, message, account, provider, providerName, db, ct);

            // A job postponed by the pipeline stays pending
            if (job.Status == AiJobStatus.Running)
            {
                job.Status = AiJobStatus.Completed;
                job.CompletedAt = DateTime.UtcNow;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AiJob {Id} mislukt", job.Id);
            // The test uses the count from before the increment. With MaxRetries 3, failures at
            // RetryCount 0, 1 and 2 return the job to Pending, and the fourth failure sets it to
            // Failed with RetryCount 4.
            job.Status = job.RetryCount < job.MaxRetries ? AiJobStatus.Pending : AiJobStatus.Failed;
            job.RetryCount++;
            job.LastErrorMessage = ex.Message;
            if (job.Status == AiJobStatus.Pending)
            {
                // Uses the count after the increment, so the three retries in the example wait 2,
                // 4 and 8 minutes.
                job.ScheduledAt = DateTime.UtcNow.AddMinutes(Math.Pow(2, job.RetryCount)); // exponential backoff
            }
        }
        finally
        {
            // A single save stores the Completed, Pending or Failed state, together with any
            // DraftId or ScheduledAt set during the pipeline.
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Returning normally lets ProcessAsync complete the job unless the job was set back to
    /// Pending. AnalyzeStyle matches no branch below, so such a job completes without running a
    /// task here.
    /// </summary>
    private async Task RunPipelineAsync(
        AiJob job,
        MailMessage? message,
        MailAccount? account,
        IAiProvider provider,
        string providerName,
        MailDbContext db,
        CancellationToken ct)
    {
        // Step 1: rule engine evaluation (skip if no message — e.g. AnalyzeStyle)
        RuleEngineResult? ruleResult = null;
        if (message is not null)
        {
            // The rules are evaluated on every run, retries included, but their action is applied
            // only on the first run of a Classify job.
            ruleResult = await _ruleEngine.EvaluateAsync(message, ct);

            // The matched action is carried out once per message: on the first run of its
            // Classify job, the first job that a new inbox message gets.
            if (job.JobType == AiTaskType.Classify && job.RetryCount == 0)
                await ApplyRuleActionAsync(message, ruleResult, ct);

            // Only these three job types stop on a skip rule. AnalyzeAttachment and
            // AnalyzeStyle still run, and RunPipelineAsync returns normally, so the job
            // counts as Completed.
            if (ruleResult.SkipAi &&
                job.JobType is AiTaskType.Classify or AiTaskType.Summarize or AiTaskType.CreateDraft)
            {
                _logger.LogInformation("AiJob {Id}: regel '{Rule}' slaat AI-verwerking over", job.Id, ruleResult.MatchedRule);
                return;
            }
        }

        // Step 2: prompt injection detection on the message content
        if (message is not null)
        {
            // The check runs for every job type that has a message, attachment jobs included. Only
            // CreateDraft is stopped by a warning.
            var warnings = _injectionDetector.GetWarnings(message.Subject, message.BodyText);
            if (warnings.Count > 0)
            {
                // Store as classification warning
                var existing = await db.AiClassifications
                    .FirstOrDefaultAsync(c => c.MessageId == message.Id, ct);

                // An existing classification is flagged rather than replaced, so the AI's category
                // and score are kept.
                if (existing is not null)
                {
                    existing.IsPromptInjectionRisk = true;
                    existing.SecurityWarningsJson = JsonSerializer.Serialize(warnings);
                }
                else
                {
                    // ClassifyAsync returns early when any classification row exists for the
                    // message. If this row comes first, it stays as the message's only
                    // classification, with category Suspicious and score 1.0.
                    db.AiClassifications.Add(new AiClassification
                    {
                        MessageId = message.Id,
                        PrimaryClassification = ClassificationCategory.Suspicious,
                        ConfidenceScore = 1.0,
                        IsPromptInjectionRisk = true,
                        SecurityWarningsJson = JsonSerializer.Serialize(warnings),
                        AiProvider = "Local",
                        AiModel = "PromptInjectionDetector"
                    });
                }

                await db.SaveChangesAsync(ct);

                // Returning here counts as success, so the draft job is marked Completed with no
                // draft and is not retried.
                if (job.JobType == AiTaskType.CreateDraft)
                {
                    _logger.LogWarning("AiJob {Id}: prompt-injectierisico, conceptgeneratie geblokkeerd", job.Id);
                    return; // Don't generate drafts for potentially malicious content
                }
            }
        }

        // Step 3: run the actual AI task
        var defaultCreative = providerName == "openai" ? "gpt-5.4-mini" : "claude-haiku-4-5-20251001";
        var defaultStrong = providerName == "openai" ? "gpt-5.4" : "claude-sonnet-4-6";
        // A null account, or a null model on the account, falls back to the provider defaults.
        // Every job type except CreateDraft uses the active model.
        var activeModel = account?.ActiveAiModel ?? defaultCreative;
        var draftModel = account?.DraftAiModel ?? defaultStrong;
        var model = job.JobType == AiTaskType.CreateDraft ? draftModel : activeModel;

        if (job.JobType == AiTaskType.Classify)
        {
            if (message is not null) await ClassifyAsync(message, provider, model, db, ct);
        }

        if (job.JobType == AiTaskType.Summarize)
        {
            if (message is not null) await SummarizeAsync(message, provider, model, db, ct);
        }

        if (job.JobType == AiTaskType.CreateDraft)
        {
            // A draft needs the account for its id, name, address and signature, so a job without
            // an account does nothing.
            if (message is not null && account is not null)
                await CreateDraftAsync(job, message, account, provider, model, db, ct);
        }

        if (job.JobType == AiTaskType.AnalyzeAttachment)
        {
            if (message is not null)
                await AnalyzeAttachmentsAsync(message, provider, model, db, ct);
        }
    }

    /// <summary>
    /// Carries out what a rule or the sender lists decided, through MessageService so the server
    /// follows. None, SkipAi and Label move nothing; a folder the account lacks leaves the message.
    /// </summary>
    private async Task ApplyRuleActionAsync(MailMessage message, RuleEngineResult ruleResult, CancellationToken ct)
    {
        // Resolved on each call, only when a rule action has to be carried out.
        var messages = _services.GetRequiredService<MessageService>();
        switch (ruleResult.Action)
        {
            case RuleAction.MoveToSpam:
                await messages.MoveToSpamAsync(message.Id, ct);
                break;
            case RuleAction.MoveToFolder:
                // A missing FolderPath and a path the account lacks both leave folder null and
                // lead to the same warning.
                var folder = ruleResult.FolderPath is null ? null : await _services.GetRequiredService<IMailFolderRepository>()
                    .GetByPathAsync(message.AccountId, ruleResult.FolderPath, ct);
                if (folder is null)
                    _logger.LogWarning("Regel '{Rule}': map '{Path}' niet gevonden, bericht {Id} blijft staan",
                        ruleResult.MatchedRule, ruleResult.FolderPath, message.Id);
                else
                    await messages.MoveToFolderAsync(message.Id, folder.Id, ct);
                break;
            case RuleAction.MarkAsRead:
                await messages.MarkAsReadAsync(message.Id, ct);
                break;
        }
    }

    /// <summary>
    /// Returns before timing and usage tracking when a classification already exists, so a retried
    /// or duplicate job records no usage.
    /// </summary>
    private async Task ClassifyAsync(MailMessage msg, IAiProvider provider, string model, MailDbContext db, CancellationToken ct)
    {
        var existing = await db.AiClassifications.AnyAsync(c => c.MessageId == msg.Id, ct);
        if (existing) return;

        var sw = Stopwatch.StartNew();
        bool success = false;
        string? error = null;

        try
        {
            // The body goes through SafeMailContentWrapper together with the subject and sender,
            // while the plain subject and sender are also sent as separate fields.
            var request = new ClassificationRequest(
                Subject: msg.Subject ?? string.Empty,
                SenderAddress: msg.SenderAddress ?? string.Empty,
                SenderDisplayName: msg.SenderDisplayName,
                BodyText: SafeMailContentWrapper.Wrap(msg.Subject, msg.SenderAddress, msg.SenderDisplayName, msg.BodyText, 3_000),
                DateSent: msg.DateSent,
                Array.Empty<string>());

            var result = await provider.ClassifyAsync(request, model, ct);
            // The flag covers only the provider call. If the save below fails, the usage record
            // gets success true together with the error message.
            success = true;

            db.AiClassifications.Add(new AiClassification
            {
                MessageId = msg.Id,
                PrimaryClassification = result.PrimaryClassification,
                SecondaryClassification = result.SecondaryClassification,
                ConfidenceScore = result.ConfidenceScore,
                Priority = result.Priority,
                NeedsReply = result.NeedsReply,
                Reasoning = result.Reasoning,
                SecurityWarningsJson = result.SecurityWarnings.Count > 0 ? JsonSerializer.Serialize(result.SecurityWarnings) : null,
                IsPromptInjectionRisk = result.IsPromptInjectionRisk,
                AiProvider = provider.ProviderName,
                AiModel = model
            });

            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _logger.LogError(ex, "Classificatiefout voor bericht {Id}", msg.Id);
            // Rethrown so ProcessAsync applies its retry or failure handling. The finally block
            // still records the attempt.
            throw;
        }
        finally
        {
            sw.Stop();
            // Usage is recorded for both outcomes. The duration includes the database save.
            await _usageTracker.RecordAsync(AiTaskType.Classify, provider.ProviderName, model, msg.Id,
                accountId: msg.AccountId, durationMs: sw.ElapsedMilliseconds, success: success, errorMessage: error, ct: ct);
        }
    }

    private async Task SummarizeAsync(MailMessage msg, IAiProvider provider, string model, MailDbContext db, CancellationToken ct)
    {
        var existing = await db.AiSummaries.AnyAsync(s => s.MessageId == msg.Id, ct);
        if (existing) return;

        var sw = Stopwatch.StartNew();
        bool success = false;
        string? error = null;

        try
        {
            // Unlike classification and drafting, the summary request gets the raw body text, with
            // no wrapping.
            var request = new SummaryRequest(msg.Subject ?? string.Empty, msg.BodyText, null);
            var result = await provider.SummarizeAsync(request, model, ct);
            success = true;

            db.AiSummaries.Add(new AiSummary
            {
                MessageId = msg.Id,
                SummaryText = result.SummaryText,
                SummaryType = result.SummaryType,
                AiProvider = provider.ProviderName,
                AiModel = model
            });

            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _logger.LogError(ex, "Samenvattingsfout voor bericht {Id}", msg.Id);
            throw;
        }
        finally
        {
            sw.Stop();
            await _usageTracker.RecordAsync(AiTaskType.Summarize, provider.ProviderName, model, msg.Id,
                accountId: msg.AccountId, durationMs: sw.ElapsedMilliseconds, success: success, errorMessage: error, ct: ct);
        }
    }

    /// <summary>
    /// Returns without a draft in three cases: the queue is full, an open draft already exists, or
    /// the provider call fails, which rethrows. Only the full-queue case changes the job status.
    /// </summary>
    private async Task CreateDraftAsync(
        AiJob job,
        MailMessage msg,
        MailAccount account,
        IAiProvider provider,
        string model,
        MailDbContext db,
        CancellationToken ct)
    {
        // Max 10 drafts in review queue for background processing
        var pendingDraftCount = await db.Drafts
            .CountAsync(d => d.AccountId == account.Id && d.Status == DraftStatus.Ready && !d.IsDeleted, ct);

        // The limit counts every Ready draft of the account and not only the drafts made
        // by this pipeline. At 10 or more, the job is postponed.
        if (pendingDraftCount >= MaxBackgroundDrafts)
        {
            _logger.LogInformation("Conceptwachtrij vol ({Count}/{Max}), conceptjob uitgesteld", pendingDraftCount, MaxBackgroundDrafts);
            job.ScheduledAt = DateTime.UtcNow.AddMinutes(5); // Retry in 5 minutes
            // Setting Pending is what stops ProcessAsync from marking the job Completed.
            // RetryCount is not touched, so a full queue never uses up retries.
            job.Status = AiJobStatus.Pending;
            return;
        }

        // Skip if a non-deleted, non-completed, non-failed draft already exists for this message
        var existingDraft = await db.Drafts
            .FirstOrDefaultAsync(d => d.OriginalMessageId == msg.Id
                                   && !d.IsDeleted
                                   && d.Status != DraftStatus.Sent
                                   && d.Status != DraftStatus.Failed, ct);
        // Any draft that is still open blocks a new one. A draft that was Sent or Failed, or that
        // was deleted, lets a new one be generated.
        if (existingDraft is not null) return;

        // The style profile is read before the stopwatch starts, so its time is not part of the
        // recorded duration.
        var styleProfile = await GetStyleProfileAsync(_services.GetRequiredService<IStyleProfileStore>(), ct);

        var sw = Stopwatch.StartNew();
        bool success = false;
        string? error = null;

        try
        {
            var request = new DraftRequest(
                Subject: msg.Subject ?? string.Empty,
                SenderAddress: msg.SenderAddress ?? string.Empty,
                BodyText: SafeMailContentWrapper.Wrap(msg.Subject, msg.SenderAddress, msg.SenderDisplayName, msg.BodyText, 3_000),
                DateSent: msg.DateSent,
                StyleProfile: styleProfile,
                AccountDisplayName: account.DisplayName,
                AccountEmail: account.EmailAddress,
                Signature: account.DefaultSignature,
                ThreadContext: null,
                AdditionalInstruction: job.CustomInstructions);

            var result = await provider.CreateDraftAsync(request, model, ct);
            success = true;

            // Append email signature to generated content
            var draftBodyText = result.BodyText;
            var draftBodyHtml = result.BodyHtml;
            // The plain text gets a blank line before the signature, so "Thanks" with signature
            // "S" becomes "Thanks\n\nS". The signature is appended to the HTML directly, and
            // becomes the whole HTML body when the provider returned none.
            if (!string.IsNullOrEmpty(account.DefaultSignature))
            {
                if (!string.IsNullOrEmpty(draftBodyText))
                    draftBodyText = draftBodyText + "\n\n" + account.DefaultSignature;
                if (!string.IsNullOrEmpty(draftBodyHtml))
                    draftBodyHtml = draftBodyHtml + account.DefaultSignature;
                else
                    draftBodyHtml = account.DefaultSignature;
            }

            // The reply goes only to the original sender, stored as a JSON array with a single
            // address.
            var draft = new Draft
            {
                AccountId = account.Id,
                OriginalMessageId = msg.Id,
                ThreadId = msg.ThreadId,
                Subject = result.Subject,
                ToAddressesJson = JsonSerializer.Serialize(new[] { msg.SenderAddress }),
                BodyText = draftBodyText,
                BodyHtml = draftBodyHtml,
                Status = DraftStatus.Ready,
                AiProvider = provider.ProviderName,
                AiModel = model,
                ConfidenceScore = result.ConfidenceScore,
                AiNotes = result.Notes
            };

            db.Drafts.Add(draft);

            await db.SaveChangesAsync(ct);
            // EF Core fills in the generated Id during the save, so DraftId is read afterwards.
            // ProcessAsync's final save then stores it on the job.
            job.DraftId = draft.Id;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _logger.LogError(ex, "Conceptgeneratiefout voor bericht {Id}", msg.Id);
            throw;
        }
        finally
        {
            sw.Stop();
            // DraftId is still null when the provider call or the save failed.
            await _usageTracker.RecordAsync(AiTaskType.CreateDraft, provider.ProviderName, model, msg.Id,
                draftId: job.DraftId, accountId: account.Id, durationMs: sw.ElapsedMilliseconds, success: success, errorMessage: error, ct: ct);
        }
    }

    private async Task AnalyzeAttachmentsAsync(MailMessage msg, IAiProvider provider, string model, MailDbContext db, CancellationToken ct)
    {
        // Inline attachments and attachments without a file on disk are skipped without any log
        // entry. If none remain, the job completes doing nothing.
        var attachments = msg.Attachments.Where(a => !a.IsInline && a.LocalPath is not null && File.Exists(a.LocalPath)).ToList();
        foreach (var att in attachments)
        {
            // Only analyze if not yet analyzed and file exists
            if (att.AnalyzedAt.HasValue) continue;

            var sw = Stopwatch.StartNew();
            bool success = false;
            string? error = null;
            try
            {
                // The whole file is read into memory and sent to the provider in one request.
                var bytes = await File.ReadAllBytesAsync(att.LocalPath!, ct);
                var request = new AttachmentAnalysisRequest(att.FileName, att.ContentType, bytes);
                var result = await provider.AnalyzeAttachmentAsync(request, model, ct);
                success = true;

                // Only the summary, risk flag and risk reason are kept. Each attachment is saved
                // on its own, so the results survive a later failure.
                att.AnalysisResult = JsonSerializer.Serialize(new { result.Summary, result.IsRisky, result.RiskReason });
                att.AnalyzedAt = DateTime.UtcNow;
                await db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Bijlageanalysefout voor bijlage {Name}", att.FileName);
                // Rethrown so that ProcessAsync retries the job; attachments already analysed are
                // skipped on the retry.
                throw;
            }
            finally
            {
                sw.Stop();
                await _usageTracker.RecordAsync(AiTaskType.AnalyzeAttachment, provider.ProviderName, model, msg.Id,
                    accountId: msg.AccountId, durationMs: sw.ElapsedMilliseconds, success: success, errorMessage: error, ct: ct);
            }
        }
    }

    /// <summary>
    /// Builds one text from all style files: each file adds "## name", a newline and its last
    /// version's content, with a blank line between files. Files without versions are left out.
    /// </summary>
    private static async Task<string> GetStyleProfileAsync(IStyleProfileStore store, CancellationToken ct)
    {
        // Only the newest version of each file is used; the store lists it last. For example, with
        // versions 1, 2 and 3, only version 3 is used.
        var files = await store.GetAllFilesWithVersionsAsync(ct);

        // The placeholder is used only when there are no files at all. If files exist but none has
        // a version, an empty string is returned.
        if (files.Count == 0)
            return "Geen stijlprofiel beschikbaar.";

        return string.Join("\n\n", files.Where(f => f.Versions.Any()).Select(f => $"## {f.FileName}\n{f.Versions.Last().Content}"));
    }
}
