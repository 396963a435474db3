/*
 * Keyed settings store with string and typed reads; writes take string values and a category
 * defaulting to General.
 */
using SmartMail.Domain.Entities;

namespace SmartMail.Domain.Interfaces;

public interface ISettingsRepository
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);
    Task<T?> GetAsync<T>(string key, CancellationToken ct = default);
    Task SetAsync(string key, string value, string category = "General", CancellationToken ct = default);
    Task<IReadOnlyList<ApplicationSetting>> GetByCategoryAsync(string category, CancellationToken ct = default);
}
