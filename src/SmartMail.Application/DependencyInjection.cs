using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Services;

namespace SmartMail.Application;

public static class DependencyInjection
{
    /// <summary>
    /// The application services are scoped with the repositories they use; the sync trigger is
    /// one queue for the whole program.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        services.AddSingleton<MailSyncTrigger>();
        services.AddScoped<ApplicationSettingsService>();
        services.AddScoped<AccountService>();
        services.AddScoped<MailSyncService>();
        services.AddScoped<MessageService>();
        services.AddScoped<BulkActionService>();
        services.AddScoped<ComposeService>();
        services.AddScoped<SpamService>();
        services.AddScoped<AiUsageService>();
        return services;
    }
}
