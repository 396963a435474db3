/*
 * Registers the secret store and the style profile store as singletons, so every consumer shares
 * one credential-backed store and one profile folder instance.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Infrastructure.Profiles;
using SmartMail.Infrastructure.Secrets;

namespace SmartMail.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<ISecretStore, WindowsCredentialStore>();
        services.AddSingleton<IStyleProfileStore, UserProfileFileStore>();
        return services;
    }
}
