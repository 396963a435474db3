/*
 * Exposes MCP tools for message attachments: listing their metadata, copying an attachment's
 * stored file into the user's Downloads folder, and sending the file to an AI provider whose
 * result is stored on the attachment row. Listing reads through the message repository, while save
 * and analyze load the attachment through a MailDbContext from a new scope and require the file
 * named by LocalPath to exist on disk. Only save checks for Write permission, and each tool that
 * reaches its end writes an audit entry.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using SmartMail.AI;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Interfaces;
using SmartMail.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace SmartMail.Mcp.Tools;

[McpServerToolType]
public class AttachmentsTools(
    IMailRepository messageRepo,
    IMailAccountRepository accountRepo,
    IAiProviderFactory providerFactory,
    McpPermissionService permissions,
    IAuditLogger audit,
    IServiceProvider serviceProvider)
{
    [McpServerTool(Name = "attachments.list", ReadOnly = true)]
    [Description("Geeft de bijlagen van een bericht terug (metadata, geen bytes).")]
    public async Task<string> AttachmentsList(
        [Description("ID van het bericht")] int messageId,
        CancellationToken ct = default)
    {
        var msg = await messageRepo.GetByIdAsync(messageId, ct);
        if (msg is null) return McpResponse.NotFound("Bericht", messageId);

        await audit.LogAsync(AuditActor.Mcp, "attachments.list", AuditResult.Success, RiskLevel.Low, "MailMessage", messageId, ct: ct);

        // Inline attachments are left out, and isAnalyzed is derived from whether AnalysisResult
        // has been stored.
        var attachments = msg.Attachments.Where(a => !a.IsInline).Select(a => new
        {
            id = a.Id,
            fileName = a.FileName,
            contentType = a.ContentType,
            fileSize = a.FileSize,
            isAnalyzed = a.AnalysisResult != null,
            analyzedAt = a.AnalyzedAt,
        });

        return McpResponse.Ok(new { messageId, attachments });
    }

    [McpServerTool(Name = "attachments.save")]
    [Description("Kopieert een bijlage naar een opgegeven locatie. (Niveau 2)")]
    public async Task<string> AttachmentsSave(
        [Description("ID van de bijlage")] int attachmentId,
        [Description("Doelpad inclusief bestandsnaam, binnen de map Downloads van de gebruiker")] string destinationPath,
        CancellationToken ct = default)
    {
        // Permission is checked before any database or file access, so a denied call touches
        // nothing.
        var check = await permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (check == McpPermissionCheck.TestModeBlocked) return McpResponse.TestModeBlocked("attachments.save");
        if (check != McpPermissionCheck.Allowed) return McpResponse.PermissionDenied("attachments.save");

        using var scope = serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
        var att = await db.MessageAttachments.FindAsync([attachmentId], ct);
        if (att is null) return McpResponse.NotFound("Bijlage", attachmentId);
        // A null LocalPath and a missing file give the same error; with null the message simply
        // shows an empty path.
        if (att.LocalPath is null || !File.Exists(att.LocalPath))
            return McpResponse.ServerError($"Bijlagebestand niet gevonden op schijf: {att.LocalPath}");

        // The copy stays inside the user's Downloads folder: a relative path is taken from there,
        // and a path that leads out of it is refused, so no other file on the machine is touched.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // A relative path is resolved against Downloads, for example report.pdf becomes
        // Downloads/report.pdf, while ../x.txt resolves to the profile folder above it.
        destinationPath = Path.GetFullPath(destinationPath, downloads);
        var relative = Path.GetRelativePath(downloads, destinationPath);
        // The relative form catches each escape: "." is Downloads itself, a leading ".." segment
        // leaves it, and a rooted result appears when the target is on another drive, since
        // GetRelativePath then returns the absolute path.
        if (relative is "." or ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            return McpResponse.ValidationError($"Doelpad moet binnen {downloads} liggen.");

        var dir = Path.GetDirectoryName(destinationPath);
        // Missing subfolders under Downloads are created so nested targets work.
        if (dir is not null) Directory.CreateDirectory(dir);
        // An existing file at the target is replaced without warning.
        File.Copy(att.LocalPath, destinationPath, overwrite: true);

        await audit.LogAsync(AuditActor.Mcp, "attachments.save", AuditResult.Success, RiskLevel.Low, "MessageAttachment", attachmentId, $"→ {destinationPath}", ct);
        return McpResponse.Ok(new { attachmentId, destinationPath });
    }

    [McpServerTool(Name = "attachments.analyze", ReadOnly = true)]
    [Description("Analyseert de inhoud van een bijlage via AI.")]
    public async Task<string> AttachmentsAnalyze(
        [Description("ID van de bijlage")] int attachmentId,
        CancellationToken ct = default)
    {
        using var scope = serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MailDbContext>();
        // Include loads the parent message, which is needed below to find the account through
        // att.Message.AccountId.
        var att = await db.MessageAttachments
            .Include(a => a.Message)
            .FirstOrDefaultAsync(a => a.Id == attachmentId, ct);
        if (att is null) return McpResponse.NotFound("Bijlage", attachmentId);
        if (att.LocalPath is null || !File.Exists(att.LocalPath))
            return McpResponse.ServerError("Bijlagebestand niet gevonden op schijf.");

        var account = await accountRepo.GetByIdAsync(att.Message.AccountId, ct);
        var provider = account is not null ? providerFactory.GetProviderForAccount(account) : providerFactory.GetProvider("Anthropic");

        // The whole file is read into memory and passed to the provider in one request.
        var bytes = await File.ReadAllBytesAsync(att.LocalPath, ct);
        var result = await provider.AnalyzeAttachmentAsync(
            new AttachmentAnalysisRequest(att.FileName, att.ContentType, bytes),
            account?.ActiveAiModel ?? "claude-haiku-4-5-20251001", ct);

        // Only summary, risk flag and risk reason are kept, as JSON on the attachment, which makes
        // attachments.list report it as analyzed.
        att.AnalysisResult = System.Text.Json.JsonSerializer.Serialize(new { result.Summary, result.IsRisky, result.RiskReason });
        att.AnalyzedAt = DateTime.UtcNow;
        // The attachment is tracked by this context, so this save persists both the analysis text
        // and its timestamp.
        await db.SaveChangesAsync(ct);

        await audit.LogAsync(AuditActor.Mcp, "attachments.analyze", AuditResult.Success, RiskLevel.Low, "MessageAttachment", attachmentId, ct: ct);
        return McpResponse.Ok(new { attachmentId, fileName = att.FileName, summary = result.Summary, isRisky = result.IsRisky, riskReason = result.RiskReason });
    }
}
