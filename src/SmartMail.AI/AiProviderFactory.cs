using Microsoft.Extensions.DependencyInjection;
using SmartMail.AI.Providers;
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.AI;

/// <summary>
/// Hands out the provider for a name or an account. Names are normalised first, so "Anthropic"
/// and "anthropic" reach the same provider.
/// </summary>
public sealed class AiProviderFactory(IServiceProvider services, MailDbContext db) : IAiProviderFactory
{
    /// <summary>
    /// Lower-cases the name ("Anthropic", "OpenAI"); no name is "anthropic", and an unknown name
    /// stays as it is, so that GetProvider can refuse it by name.
    /// </summary>
    public static string Normalize(string? providerName)
    {
        var name = (providerName ?? string.Empty).Trim().ToLowerInvariant();
        return name == string.Empty ? "anthropic" : name;
    }

    public IAiProvider GetProvider(string providerName) => Normalize(providerName) switch
    {
        "anthropic" => services.GetRequiredService<AnthropicProvider>(),
        "openai" => services.GetRequiredService<OpenAiProvider>(),
        var unknown => throw new ArgumentException($"Onbekende AI-provider '{unknown}'.", nameof(providerName))
    };

    /// <summary>
    /// The account's own choice, else the "PreferredAiProvider" setting, else anthropic, as the
    /// pipeline chooses.
    /// </summary>
    public IAiProvider GetProviderForAccount(MailAccount account)
    {
        var name = account.ActiveAiProvider;
        if (string.IsNullOrEmpty(name))
            name = db.ApplicationSettings.Where(s => s.Key == "PreferredAiProvider").Select(s => s.Value).FirstOrDefault()
                ?? "anthropic";
        return GetProvider(name);
    }
}
