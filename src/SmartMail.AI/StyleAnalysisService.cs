using Microsoft.Extensions.Logging;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Interfaces;

namespace SmartMail.AI;

/// <summary>
/// Reads the account's sent mail, lets the account's provider describe the style, and saves each
/// file it returns in the style profile, with its history.
/// </summary>
public sealed class StyleAnalysisService(
    IMailAccountRepository accounts,
    IMailFolderRepository folders,
    IMailRepository messages,
    IAiProviderFactory providerFactory,
    IStyleProfileStore profileStore,
    ILogger<StyleAnalysisService> logger) : IStyleAnalysisService
{
    private const int MaxMessages = 200;

    public async Task AnalyzeAndSaveProfileAsync(int accountId, CancellationToken ct = default)
    {
        var account = await accounts.GetByIdAsync(accountId, ct)
            ?? throw new InvalidOperationException($"Account {accountId} niet gevonden.");

        var texts = new List<string>();
        foreach (var sent in (await folders.GetByAccountAsync(accountId, ct)).Where(f => f.FolderType == FolderType.Sent))
            texts.AddRange((await messages.GetByFolderAsync(sent.Id, 1, MaxMessages, ct))
                .Select(m => m.BodyText).Where(t => !string.IsNullOrWhiteSpace(t))!);
        if (texts.Count == 0)
        {
            logger.LogInformation("Geen verzonden berichten voor account {Id}, stijlanalyse overgeslagen", accountId);
            return;
        }

        var provider = providerFactory.GetProviderForAccount(account);
        var model = account.DraftAiModel ?? (provider.ProviderName == "openai" ? "gpt-5.4" : "claude-sonnet-4-6");
        var result = await provider.AnalyzeStyleAsync(new StyleAnalysisRequest(texts.Take(MaxMessages).ToList(), "nl"), model, ct);

        foreach (var (fileName, content) in result.ProfileFiles)
            await profileStore.SaveFileAsync(fileName, content, $"Stijlanalyse van {texts.Count} verzonden berichten", ct);
        logger.LogInformation("Stijlprofiel bijgewerkt voor account {Id}: {Count} bestanden", accountId, result.ProfileFiles.Count);
    }
}
