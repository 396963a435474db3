// src/SmartMail.Application/Interfaces/ISecretStore.cs
namespace SmartMail.Application.Interfaces;

/// <summary>
/// Platform-abstracted secret storage (OS keychain on Linux, Credential Manager on Windows).
/// Never store secrets in SQLite or config files.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Secrets go only to the OS store, never to SQLite or config files.
    /// </summary>
    Task StoreAsync(string key, string value, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no secret exists under the key, so callers can tell a missing secret from
    /// an empty one.
    /// </summary>
    Task<string?> RetrieveAsync(string key, CancellationToken ct = default);
    Task DeleteAsync(string key, CancellationToken ct = default);
    Task<bool> ExistsAsync(string key, CancellationToken ct = default);
}
