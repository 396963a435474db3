/*
 * Reads and writes key/value application settings through the EF Core context, by exact key or by
 * category. The typed read parses the stored text as JSON, and the write either inserts or
 * updates, then saves at once.
 */
using Microsoft.EntityFrameworkCore;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using System.Text.Json;

namespace SmartMail.Persistence.Repositories;

public class SettingsRepository(MailDbContext db) : ISettingsRepository
{
    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
        => (await db.ApplicationSettings.FirstOrDefaultAsync(x => x.Key == key, ct))?.Value;

    public async Task<T?> GetAsync<T>(string key, CancellationToken ct = default)
    {
        var value = await GetAsync(key, ct);
        // A missing key yields default(T) without parsing, but stored text that isn't valid JSON
        // for T makes the deserializer throw.
        return value is null ? default : JsonSerializer.Deserialize<T>(value);
    }

    public async Task SetAsync(string key, string value, string category = "General", CancellationToken ct = default)
    {
        var entity = await db.ApplicationSettings.FirstOrDefaultAsync(x => x.Key == key, ct);
        // Category is written only on insert, so updating an existing key keeps its old category
        // even if another one is passed.
        if (entity is null)
            db.ApplicationSettings.Add(new ApplicationSetting { Key = key, Value = value, Category = category, UpdatedAt = DateTime.UtcNow });
        else { entity.Value = value; entity.UpdatedAt = DateTime.UtcNow; }
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<ApplicationSetting>> GetByCategoryAsync(
        string category, CancellationToken ct = default)
        => await db.ApplicationSettings.Where(x => x.Category == category).ToListAsync(ct);
}
