using Microsoft.Extensions.DependencyInjection;
using SmartMail.AI.Providers;
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.AI;

/// <summary>
/// Hands out the provider for a name or an account. Names are normalised first, so "Anthropic",
/// "anthropic" and "Claude" all reach the same provider.
/// </summary>
public sealed class AiProviderFactory(IServiceProvider services, MailDbContext db) : IAiProviderFactory
{
    /// <summary>
    /// Maps any spelling of a provider to "anthropic" or "openai"; an unknown name stays as it
    /// is, lower-cased, so that GetProvider can refuse it by name.
    /// </summary>
    public static string Normalize(string? providerName)
    {
        var name = (providerName ?? string.Empty).Trim().ToLowerInvariant();
        return name switch
        {
            "" or "anthropic" or "claude" => "anthropic",
            "openai" or "open ai" or "open-ai" or "chatgpt" or "gpt" => "openai",
            _ => name
        };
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
