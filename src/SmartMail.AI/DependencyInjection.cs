using Microsoft.Extensions.DependencyInjection;
using SmartMail.AI.Pipeline;
using SmartMail.AI.Providers;
using SmartMail.AI.Security;
using SmartMail.Application.Interfaces;

namespace SmartMail.AI;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the providers, the pipeline and the services around it. The job worker is left
    /// out: the program that runs jobs hosts it (the desktop), so the MCP server does not.
    /// </summary>
    public static IServiceCollection AddAiServices(this IServiceCollection services)
    {
        services.AddHttpClient<AnthropicProvider>(c => c.Timeout = TimeSpan.FromMinutes(2));
        services.AddHttpClient<OpenAiProvider>(c => c.Timeout = TimeSpan.FromMinutes(2));
        services.AddScoped<IAiProviderFactory, AiProviderFactory>();
        services.AddSingleton<IPromptInjectionDetector, PromptInjectionDetector>();
        services.AddSingleton<IAiUsageTracker, AiUsageTracker>();
        services.AddSingleton<MailRuleEngine>();
        services.AddScoped<AiProcessingPipeline>();
        services.AddScoped<IStyleAnalysisService, StyleAnalysisService>();
        services.AddScoped<IDraftCorrectionDetector, DraftCorrectionDetector>();
        return services;
    }
}
