/*
 * Exposes style profile files to MCP clients as two tools: one reads a single named file or all
 * files, and the other overwrites a file's content. Reads are written to the audit log before any
 * lookup happens. Writes must first pass a write-level permission check, and they are audited only
 * after the store has accepted the new content. Every result is returned as a string built by
 * McpResponse.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Mcp.Tools;

[McpServerToolType]
public class ProfileTools
{
    private readonly IStyleProfileStore _profileStore;
    private readonly McpPermissionService _permissions;
    private readonly IAuditLogger _audit;

    public ProfileTools(IStyleProfileStore profileStore, McpPermissionService permissions, IAuditLogger audit)
    {
        _profileStore = profileStore; _permissions = permissions; _audit = audit;
    }

    [McpServerTool(Name = "profile.get", ReadOnly = true)]
    [Description("Leest een of alle stijlprofielbestanden.")]
    public async Task<string> ProfileGet(
        [Description("Bestandsnaam (bijv. general-style.md). Leeg = alle bestanden.")]
        string? fileName = null,
        CancellationToken ct = default)
    {
        // The log entry is written before the branch, with the requested name as notes; that is
        // null when all files are asked for.
        await _audit.LogAsync(AuditActor.Mcp, "profile.get", AuditResult.Success, notes: fileName, ct: ct);

        // Null and empty names both fall through to listing every file.
        if (!string.IsNullOrEmpty(fileName))
        {
            // A missing name returns a NotFound error result without reaching ReadFileAsync.
            if (!await _profileStore.ExistsAsync(fileName, ct))
                return McpResponse.Error("NotFound", $"Profielbestand '{fileName}' niet gevonden.", false);
            var content = await _profileStore.ReadFileAsync(fileName, ct);
            return McpResponse.Ok(new { fileName, content });
        }

        var files = await _profileStore.GetAllFilesAsync(ct);
        return McpResponse.Ok(new
        {
            files = files.Select(f => new
            {
                f.FileName, f.Category, f.Content, updatedAt = f.UpdatedAt
            })
        });
    }

    [McpServerTool(Name = "profile.update")]
    [Description("Schrijft nieuwe inhoud naar een stijlprofielbestand. (Niveau 2)")]
    public async Task<string> ProfileUpdate(
        [Description("Bestandsnaam (bijv. general-style.md)")]
        string fileName,
        [Description("Nieuwe inhoud (Markdown)")]
        string content,
        CancellationToken ct = default)
    {
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        // TestModeBlocked is tested before the general check so test mode gets its own response;
        // every other non-Allowed result becomes PermissionDenied.
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("profile.update");
        if (permissionCheck != McpPermissionCheck.Allowed)
            return McpResponse.PermissionDenied("profile.update");

        // If the write throws, the audit call below is skipped and nothing is logged.
        await _profileStore.WriteFileAsync(fileName, content, ct);
        await _audit.LogAsync(AuditActor.Mcp, "profile.update", AuditResult.Success,
            notes: $"file={fileName}", ct: ct);
        return McpResponse.Ok(new { fileName, updated = true });
    }
}
