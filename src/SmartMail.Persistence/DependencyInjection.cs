using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Interfaces;
using SmartMail.Persistence.Repositories;

namespace SmartMail.Persistence;

public static class DependencyInjection
{
    /// <summary>
    /// The database is one SQLite file beside the logs and the user profile, shared by the desktop
    /// and the MCP server. Repositories are scoped with their context; the job queue is one
    /// instance, so its wake-up signal reaches the worker.
    /// </summary>
    public static IServiceCollection AddPersistence(this IServiceCollection services)
    {
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartMail");
        Directory.CreateDirectory(dataDir);
        services.AddDbContext<MailDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dataDir, "smartmail.db")}"));

        services.AddScoped<IMailAccountRepository, MailAccountRepository>();
        services.AddScoped<IMailFolderRepository, MailFolderRepository>();
        services.AddScoped<IMailRepository, MailRepository>();
        services.AddScoped<IDraftRepository, DraftRepository>();
        services.AddScoped<ISettingsRepository, SettingsRepository>();
        services.AddScoped<ISpamRepository, SpamRepository>();
        services.AddScoped<IAiUsageRepository, AiUsageRepository>();
        services.AddScoped<IMailRuleRepository, MailRuleRepository>();
        services.AddScoped<INotificationRepository, NotificationRepository>();
        services.AddScoped<IAuditLogger, AuditLogger>();
        services.AddScoped<ISearchService, SqliteSearchService>();
        services.AddSingleton<AiJobQueue>();
        services.AddSingleton<IAiJobQueue>(sp => sp.GetRequiredService<AiJobQueue>());
        return services;
    }
}
