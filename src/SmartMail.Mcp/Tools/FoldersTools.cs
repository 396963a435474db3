/*
 * Exposes folder listing, creation, renaming and deletion as MCP tools over the folder and account
 * repositories. Each tool that writes first asks McpPermissionService for a level and stops on a
 * TestModeBlocked or RequiresConfirmation result. It then looks up its target, changes it through
 * the repository and writes an audit entry whose risk level rises with the action. Listing does no
 * permission check. Every tool returns the string built by McpResponse.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Mcp.Tools;

/// <summary>
/// MCP tools for folders. Create needs the Write level, and rename and delete need the Destructive
/// level.
/// </summary>
[McpServerToolType]
public class FoldersTools
{
    private readonly IMailFolderRepository _folderRepo;
    private readonly IMailAccountRepository _accountRepo;
    /// <summary>
    /// Used only by the three writing tools; folders.list reads without any permission check.
    /// </summary>
    private readonly McpPermissionService _permissions;
    private readonly IAuditLogger _audit;

    public FoldersTools(
        IMailFolderRepository folderRepo,
        IMailAccountRepository accountRepo,
        McpPermissionService permissions,
        IAuditLogger audit)
    {
        _folderRepo = folderRepo;
        _accountRepo = accountRepo;
        _permissions = permissions;
        _audit = audit;
    }

    [McpServerTool(Name = "folders.list", ReadOnly = true)]
    [Description("Haalt alle mappen op voor een account.")]
    public async Task<string> FoldersList(
        [Description("ID van het account")] int accountId,
        CancellationToken ct = default)
    {
        // The audit entry is written before the lookup, and no account check is made, so an
        // unknown account gives an empty list.
        await _audit.LogAsync(AuditActor.Mcp, "folders.list", AuditResult.Success, RiskLevel.Low,
            objectType: "MailAccount", objectId: accountId, ct: ct);

        var folders = await _folderRepo.GetByAccountAsync(accountId, ct);
        // MessageCount and UnreadCount are passed on as stored in each folder row and are not
        // recounted here.
        return McpResponse.Ok(new
        {
            folders = folders.Select(f => new
            {
                f.Id, f.AccountId, f.Name, f.DisplayName,
                folderType = f.FolderType.ToString(),
                f.MessageCount, f.UnreadCount
            })
        });
    }

    [McpServerTool(Name = "folders.create")]
    [Description("Maakt een nieuwe map aan onder een account. (Niveau 2)")]
    public async Task<string> FoldersCreate(
        [Description("ID van het account")] int accountId,
        [Description("Naam van de nieuwe map")] string name,
        [Description("Pad van de bovenliggende map (optioneel)")] string? parentPath = null,
        CancellationToken ct = default)
    {
        // Results other than the two handled below let creation go ahead.
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Write, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("folders.create");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("folders.create");

        // Unlike folders.list, creation requires the account to exist, so an unknown account gives
        // NotFound before any folder is built.
        var account = await _accountRepo.GetByIdAsync(accountId, ct);
        if (account is null) return McpResponse.NotFound("Account", accountId);

        // Example: parentPath "Klanten" and name "2024" give the DisplayName "Klanten/2024", while
        // Name stays "2024".
        var fullPath = string.IsNullOrEmpty(parentPath) ? name : $"{parentPath}/{name}";
        // Folders made through this tool are always typed Custom. No duplicate-name check is made
        // here, so whether a second folder with the same name is accepted depends on the
        // repository.
        var folder = new MailFolder { AccountId = accountId, Name = name, DisplayName = fullPath, FolderType = FolderType.Custom };
        // folder.Id is read after AddAsync, so it depends on the repository filling in the
        // generated key.
        await _folderRepo.AddAsync(folder, ct);

        // Creating a folder writes, so it is logged as Medium risk.
        await _audit.LogAsync(AuditActor.Mcp, "folders.create", AuditResult.Success, RiskLevel.Medium,
            objectType: "MailFolder", objectId: folder.Id, notes: $"naam={name}", ct: ct);

        return McpResponse.Ok(new { folder.Id, folder.Name, folder.DisplayName });
    }

    [McpServerTool(Name = "folders.rename", Destructive = true)]
    [Description("Hernoemt een map. (Niveau 3 — vereist bevestiging)")]
    public async Task<string> FoldersRename(
        [Description("ID van de map")] int folderId,
        [Description("Nieuwe naam")] string newName,
        CancellationToken ct = default)
    {
        // Renaming is checked at the same Destructive level as deletion, so any setting that
        // blocks one blocks the other.
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Destructive, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("folders.rename");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("folders.rename");

        var folder = await _folderRepo.GetByIdAsync(folderId, ct);
        if (folder is null) return McpResponse.NotFound("Map", folderId);

        // Saved before Name is overwritten so the audit note can show the old and new names.
        var oldName = folder.Name;
        // The last part of DisplayName follows the new name, so "Klanten/2024" becomes
        // "Klanten/2025" and the stored path matches the folder.
        folder.Name = newName;
        // With no '/' in DisplayName, LastIndexOf gives -1, the slice [..0] is empty and
        // DisplayName becomes just newName, so "Inbox" renamed to "Archief" becomes "Archief". A
        // newName that itself contains '/' adds a level to the path.
        folder.DisplayName = folder.DisplayName[..(folder.DisplayName.LastIndexOf('/') + 1)] + newName;
        // Only this folder is updated. DisplayName values of other folders that start with the old
        // path are not changed by this method.
        await _folderRepo.UpdateAsync(folder, ct);

        // Logged as High risk to match the Destructive level it required.
        await _audit.LogAsync(AuditActor.Mcp, "folders.rename", AuditResult.Success, RiskLevel.High,
            objectType: "MailFolder", objectId: folderId, notes: $"{oldName} → {newName}", ct: ct);

        return McpResponse.Ok(new { folder.Id, folder.Name, folder.DisplayName });
    }

    [McpServerTool(Name = "folders.delete", Destructive = true)]
    [Description("Verwijdert een map. (Niveau 3 — vereist bevestiging)")]
    public async Task<string> FoldersDelete(
        [Description("ID van de map")] int folderId,
        CancellationToken ct = default)
    {
        var permissionCheck = await _permissions.CheckAsync(McpPermissionLevel.Destructive, ct);
        if (permissionCheck == McpPermissionCheck.TestModeBlocked)
            return McpResponse.TestModeBlocked("folders.delete");
        if (permissionCheck == McpPermissionCheck.RequiresConfirmation)
            return McpResponse.PermissionDenied("folders.delete");

        var folder = await _folderRepo.GetByIdAsync(folderId, ct);
        if (folder is null) return McpResponse.NotFound("Map", folderId);

        // The lookup just above ensures an unknown id returns NotFound instead of reaching
        // DeleteAsync.
        await _folderRepo.DeleteAsync(folderId, ct);

        // The audit entry comes after DeleteAsync, so if the delete throws, nothing is logged and
        // the exception reaches the caller.
        await _audit.LogAsync(AuditActor.Mcp, "folders.delete", AuditResult.Success, RiskLevel.High,
            objectType: "MailFolder", objectId: folderId, ct: ct);

        // The id is echoed back because the folder has no other data left to return.
        return McpResponse.Ok(new { deleted = true, folderId });
    }
}
