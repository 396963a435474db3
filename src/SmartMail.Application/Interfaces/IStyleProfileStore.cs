// src/SmartMail.Application/Interfaces/IStyleProfileStore.cs
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Interfaces;

/// <summary>
/// Abstraction over the storage location for style profile files (Markdown).
/// </summary>
public interface IStyleProfileStore
{
    Task<IReadOnlyList<StyleProfileFileInfo>> GetAllFilesAsync(CancellationToken ct = default);
    /// <summary>
    /// File names are relative to the store's configured location, so callers never build
    /// filesystem paths themselves.
    /// </summary>
    Task<string> ReadFileAsync(string fileName, CancellationToken ct = default);
    Task WriteFileAsync(string fileName, string content, CancellationToken ct = default);
    /// <summary>
    /// Unlike WriteFileAsync, takes a changeReason, which suggests it records a version entry that
    /// GetAllFilesWithVersionsAsync can return.
    /// </summary>
    Task SaveFileAsync(string fileName, string content, string changeReason, CancellationToken ct = default);
    Task<bool> ExistsAsync(string fileName, CancellationToken ct = default);
    Task<IReadOnlyList<StyleProfileFile>> GetAllFilesWithVersionsAsync(CancellationToken ct = default);
}

/// <summary>
/// Category is derived from the file name.
/// </summary>
public record StyleProfileFileInfo(string FileName, string Category, string Content, DateTime UpdatedAt);
