using System.Text;
using System.Text.Json;
using SmartMail.Application.Exceptions;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;
using SmartMail.Domain;

namespace SmartMail.AI.Providers;

/// <summary>
/// The prompts and the reading of the model's answers, shared by both vendors: each call sends a
/// system prompt that asks for one JSON object and the request as the user message, and parses
/// that object into the result record. A subclass only carries the vendor's wire format.
/// </summary>
public abstract class AiProviderBase(HttpClient http, ISecretStore secrets, ApplicationSettingsService settings) : IAiProvider
{
    public abstract string ProviderName { get; }
    public abstract IReadOnlyList<string> SupportedModels { get; }

    /// <summary>The secret-store key of the API key, as AiProcessingPipeline reads it.</summary>
    protected abstract string SecretKey { get; }
    /// <summary>The application setting that overrides the public endpoint.</summary>
    protected abstract string BaseUrlSetting { get; }
    protected abstract string DefaultBaseUrl { get; }

    /// <summary>Sends one exchange in the vendor's format and returns the model's text.</summary>
    protected abstract Task<string> SendAsync(HttpClient http, string baseUrl, string apiKey,
        string system, string user, string model, CancellationToken ct);

    public async Task<ClassificationResult> ClassifyAsync(ClassificationRequest request, string model, CancellationToken ct = default)
    {
        var instructions = await settings.GetAiClassificationInstructionsAsync(ct);
        var system = $$"""
            You sort incoming email for the user. Answer with one JSON object only:
            {"primaryClassification": "<category>", "secondaryClassification": "<category>" or null,
             "confidence": 0.0-1.0, "priority": "High|Normal|Low", "needsReply": "Yes|No|Unknown",
             "reasoning": "<short Dutch explanation>", "securityWarnings": ["<Dutch warning>"],
             "isPromptInjectionRisk": true|false}
            Categories: {{string.Join(", ", Enum.GetNames<ClassificationCategory>())}}.
            """;
        if (!string.IsNullOrWhiteSpace(instructions))
            system += $"\nUser instructions: {instructions}";
        var user = $"""
            Sender: {request.SenderDisplayName} <{request.SenderAddress}>
            Date: {request.DateSent:u}
            Recipients: {string.Join(", ", request.Recipients)}
            Subject: {request.Subject}

            {request.BodyText}
            """;

        var json = await CompleteJsonAsync(system, user, model, ct);
        var secondary = Text(json, "secondaryClassification");
        return new ClassificationResult(
            ParseEnum(Text(json, "primaryClassification"), ClassificationCategory.Unknown),
            string.IsNullOrEmpty(secondary) ? null : ParseEnum(secondary, ClassificationCategory.Unknown),
            Number(json, "confidence"),
            ParseEnum(Text(json, "priority"), Priority.Normal),
            ParseEnum(Text(json, "needsReply"), NeedsReply.Unknown),
            Text(json, "reasoning") ?? string.Empty,
            Strings(json, "securityWarnings"),
            json.TryGetProperty("isPromptInjectionRisk", out var risk) && risk.ValueKind == JsonValueKind.True);
    }

    public async Task<SummaryResult> SummarizeAsync(SummaryRequest request, string model, CancellationToken ct = default)
    {
        const string system = """
            Summarise the email for the user in Dutch, in at most three sentences. Answer with one
            JSON object only: {"summary": "<text>", "summaryType": "short"}
            """;
        var thread = request.ThreadMessages is { Count: > 0 }
            ? "\n\nEarlier messages in the thread:\n" + string.Join("\n---\n", request.ThreadMessages)
            : string.Empty;
        var json = await CompleteJsonAsync(system, $"Subject: {request.Subject}\n\n{request.BodyText}{thread}", model, ct);
        return new SummaryResult(Text(json, "summary") ?? string.Empty, Text(json, "summaryType") ?? "short");
    }

    public async Task<DraftResult> CreateDraftAsync(DraftRequest request, string model, CancellationToken ct = default)
    {
        var system = $$"""
            Write a reply on behalf of {{request.AccountDisplayName}} <{{request.AccountEmail}}>, in the
            language of the email and in the user's style. Leave out the signature: it is added
            afterwards. Answer with one JSON object only:
            {"subject": "<subject>", "bodyText": "<plain text>", "bodyHtml": "<html>",
             "confidence": 0.0-1.0, "notes": "<notes for the user>" or null, "usedStyleRules": ["<rule>"]}
            Style profile:
            {{request.StyleProfile}}
            """;
        var user = new StringBuilder($"Reply to this email (received {request.DateSent:u}).\n")
            .Append($"Original subject: {request.Subject}\nOriginal sender: {request.SenderAddress}\n\n")
            .Append(request.BodyText);
        if (request.ThreadContext is { Count: > 0 })
            user.Append("\n\nEarlier messages in the thread:\n").AppendJoin("\n---\n", request.ThreadContext);
        if (!string.IsNullOrWhiteSpace(request.AdditionalInstruction))
            user.Append($"\n\nExtra instruction from the user: {request.AdditionalInstruction}");

        var json = await CompleteJsonAsync(system, user.ToString(), model, ct);
        return new DraftResult(
            Text(json, "subject") ?? $"Re: {request.Subject}",
            Text(json, "bodyText") ?? string.Empty,
            Text(json, "bodyHtml") ?? string.Empty,
            Number(json, "confidence"),
            Text(json, "notes"),
            Strings(json, "usedStyleRules"));
    }

    public async Task<StyleAnalysisResult> AnalyzeStyleAsync(StyleAnalysisRequest request, string model, CancellationToken ct = default)
    {
        var system = $$"""
            Describe how the user writes email, from the sent messages below, as Markdown files in
            {{request.Language}}: greetings, closings, tone, length and recurring phrases. Answer with
            one JSON object only: {"files": {"<name>.md": "<markdown>"} }
            """;
        var user = string.Join("\n\n=== sent message ===\n", request.SentMessageTexts);
        var json = await CompleteJsonAsync(system, "=== sent message ===\n" + user, model, ct);
        var files = new Dictionary<string, string>();
        if (json.TryGetProperty("files", out var list) && list.ValueKind == JsonValueKind.Object)
            foreach (var file in list.EnumerateObject())
                files[file.Name] = file.Value.GetString() ?? string.Empty;
        return new StyleAnalysisResult(files);
    }

    public async Task<AttachmentAnalysisResult> AnalyzeAttachmentAsync(AttachmentAnalysisRequest request, string model, CancellationToken ct = default)
    {
        const string system = """
            Judge whether the attachment below is safe to open and say in Dutch what it holds.
            Answer with one JSON object only:
            {"summary": "<text>", "isRisky": true|false, "riskReason": "<reason>" or null}
            """;
        // Text is sent as it is; anything else as base64 of its first bytes.
        var isText = request.ContentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || !request.Content.Take(4096).Contains((byte)0);
        var content = isText
            ? Encoding.UTF8.GetString(request.Content, 0, Math.Min(request.Content.Length, 20_000))
            : Convert.ToBase64String(request.Content, 0, Math.Min(request.Content.Length, 3_000));
        var user = $"""
            File name: {request.FileName}
            Content type: {request.ContentType}
            Size: {request.Content.Length} bytes
            Content ({(isText ? "text" : "base64")}):
            {content}
            """;
        var json = await CompleteJsonAsync(system, user, model, ct);
        var isRisky = json.TryGetProperty("isRisky", out var risky) && risky.ValueKind == JsonValueKind.True;
        return new AttachmentAnalysisResult(Text(json, "summary") ?? string.Empty, isRisky, Text(json, "riskReason"));
    }

    /// <summary>
    /// One exchange with the model, its answer read as the first JSON object in the text (models
    /// may put it in a code fence). Every failure becomes an AiProviderException.
    /// </summary>
    private async Task<JsonElement> CompleteJsonAsync(string system, string user, string model, CancellationToken ct)
    {
        var apiKey = await secrets.RetrieveAsync(SecretKey, ct);
        if (string.IsNullOrEmpty(apiKey))
            throw new AiProviderException(ProviderName, "Geen API-sleutel geconfigureerd.");
        var baseUrl = (await settings.GetAsync(BaseUrlSetting, ct) ?? DefaultBaseUrl).TrimEnd('/');

        string text;
        try
        {
            text = await SendAsync(http, baseUrl, apiKey, system, user, model, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
            or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new AiProviderException(ProviderName, $"Aanroep mislukt: {ex.Message}", ex);
        }

        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end < start)
            throw new AiProviderException(ProviderName, "Het antwoord bevat geen JSON.");
        try
        {
            return JsonDocument.Parse(text[start..(end + 1)]).RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new AiProviderException(ProviderName, "Het antwoord is geen geldige JSON.", ex);
        }
    }

    /// <summary>Posts a JSON body and returns the parsed answer; a non-success status throws.</summary>
    protected static async Task<JsonElement> PostJsonAsync(HttpClient http, HttpRequestMessage request, object body, CancellationToken ct)
    {
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        var payload = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {payload}");
        return JsonDocument.Parse(payload).RootElement.Clone();
    }

    private static string? Text(JsonElement json, string name)
        => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double Number(JsonElement json, string name)
        => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;

    private static IReadOnlyList<string> Strings(JsonElement json, string name)
        => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList()
            : [];

    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum
        => Enum.TryParse<TEnum>(value, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : fallback;
}
