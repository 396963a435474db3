using System.Net.Http.Headers;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;

namespace SmartMail.AI.Providers;

/// <summary>
/// OpenAI's Chat Completions API (POST /v1/chat/completions).
/// </summary>
public sealed class OpenAiProvider(HttpClient http, ISecretStore secrets, ApplicationSettingsService settings)
    : AiProviderBase(http, secrets, settings)
{
    public override string ProviderName => "openai";
    public override IReadOnlyList<string> SupportedModels { get; } = ["gpt-5.4-mini", "gpt-5.4", "gpt-4o-mini", "gpt-4o"];
    protected override string SecretKey => "SmartMail/ai/openai";
    protected override string BaseUrlSetting => "OpenAiBaseUrl";
    protected override string DefaultBaseUrl => "https://api.openai.com";

    protected override async Task<string> SendAsync(HttpClient http, string baseUrl, string apiKey,
        string system, string user, string model, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1/chat/completions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        var answer = await PostJsonAsync(http, request, new
        {
            model,
            messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } }
        }, ct);
        return answer.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
    }
}
