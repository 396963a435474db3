using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;

namespace SmartMail.AI.Providers;

/// <summary>
/// Anthropic's Messages API (POST /v1/messages).
/// </summary>
public sealed class AnthropicProvider(HttpClient http, ISecretStore secrets, ApplicationSettingsService settings)
    : AiProviderBase(http, secrets, settings)
{
    public override string ProviderName => "anthropic";
    public override IReadOnlyList<string> SupportedModels { get; } =
        ["claude-haiku-4-5-20251001", "claude-sonnet-4-6", "claude-opus-4-8"];
    protected override string SecretKey => "SmartMail/ai/anthropic";
    protected override string BaseUrlSetting => "AnthropicBaseUrl";
    protected override string DefaultBaseUrl => "https://api.anthropic.com";

    protected override async Task<string> SendAsync(HttpClient http, string baseUrl, string apiKey,
        string system, string user, string model, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1/messages");
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        var answer = await PostJsonAsync(http, request, new
        {
            model,
            max_tokens = 2048,
            system,
            messages = new[] { new { role = "user", content = user } }
        }, ct);
        return string.Concat(answer.GetProperty("content").EnumerateArray()
            .Where(c => c.GetProperty("type").GetString() == "text")
            .Select(c => c.GetProperty("text").GetString()));
    }
}
