/*
 * Backs the settings dialog. LoadAsync fills the bound properties from the secret store, the
 * settings service and the AI usage service in one scope, then loads the style profile in scopes
 * of its own. The user edits the properties through bindings. Save writes them all back in one
 * scope before raising CloseRequested, and the two API keys go to the secret store, not to the
 * settings.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The settings dialog: the API keys in the secret store under the keys the AI pipeline reads,
/// the preferred provider, test mode, close-to-tray, the sync, AI, MCP and reader settings, the
/// month's AI usage and the style profile. Saving stores everything and closes the dialog.
/// </summary>
public partial class SettingsViewModel(IServiceScopeFactory scopes, StyleProfileViewModel styleProfile) : ScopedViewModel(scopes)
{
    /// <summary>
    /// Load and Save both use these names, so a stored key is read back from the same entry.
    /// </summary>
    private const string OpenAiKey = "SmartMail/ai/openai";
    private const string AnthropicKey = "SmartMail/ai/anthropic";

    /// <summary>
    /// Raised only after Save has written everything. If a write throws, the exception passes up
    /// and the event is not raised.
    /// </summary>
    public event EventHandler? CloseRequested;

    public StyleProfileViewModel StyleProfile { get; } = styleProfile;
    public ObservableCollection<MonthlyProviderUsage> MonthlyUsage { get; } = [];

    [ObservableProperty] private string _openAiApiKey = string.Empty;
    [ObservableProperty] private string _anthropicApiKey = string.Empty;
    [ObservableProperty] private bool _showApiKeys;
    /// <summary>
    /// Defaults like this one show only until LoadAsync overwrites them with the stored values.
    /// </summary>
    [ObservableProperty] private string _preferredAiProvider = "anthropic";
    [ObservableProperty] private bool _isTestMode;
    [ObservableProperty] private bool _closeToTray;
    [ObservableProperty] private int _syncIntervalMinutes = 5;
    [ObservableProperty] private bool _autoUpdateEnabled;
    [ObservableProperty] private bool _aiClassificationEnabled;
    [ObservableProperty] private bool _aiSummarizationEnabled;
    [ObservableProperty] private bool _aiDraftCreationEnabled;
    [ObservableProperty] private bool _aiAttachmentAnalysisEnabled;
    [ObservableProperty] private string _aiClassificationInstructions = string.Empty;
    [ObservableProperty] private bool _mcpSendMailEnabled;
    [ObservableProperty] private string _readerFontFamily = string.Empty;
    [ObservableProperty] private int _readerFontSize = 14;
    [ObservableProperty] private string _monthTotalText = string.Empty;

    public async Task LoadAsync()
    {
        await InScopeAsync(async sp =>
        {
            var secrets = sp.GetRequiredService<ISecretStore>();
            var settings = sp.GetRequiredService<ApplicationSettingsService>();
            var usage = sp.GetRequiredService<AiUsageService>();
            // A key that is not in the store shows as an empty box.
            OpenAiApiKey = await secrets.RetrieveAsync(OpenAiKey) ?? string.Empty;
            AnthropicApiKey = await secrets.RetrieveAsync(AnthropicKey) ?? string.Empty;
            // The stored provider name goes through Normalize before it is shown.
            PreferredAiProvider = SmartMail.AI.AiProviderFactory.Normalize(await settings.GetAsync("PreferredAiProvider"));
            IsTestMode = await settings.IsTestModeAsync();
            CloseToTray = await settings.GetCloseToTrayAsync();
            SyncIntervalMinutes = await settings.GetSyncIntervalMinutesAsync();
            AutoUpdateEnabled = await settings.GetAutoUpdateEnabledAsync();
            AiClassificationEnabled = await settings.GetAiClassificationEnabledAsync();
            AiSummarizationEnabled = await settings.GetAiSummarizationEnabledAsync();
            AiDraftCreationEnabled = await settings.GetAiDraftCreationEnabledAsync();
            AiAttachmentAnalysisEnabled = await settings.GetAiAttachmentAnalysisEnabledAsync();
            AiClassificationInstructions = await settings.GetAiClassificationInstructionsAsync();
            McpSendMailEnabled = await settings.GetMcpSendMailEnabledAsync();
            ReaderFontFamily = await settings.GetReaderFontFamilyAsync();
            ReaderFontSize = await settings.GetReaderFontSizeAsync();

            // The month is taken in UTC, so near midnight at a month boundary it can differ from
            // the local month.
            var now = DateTime.UtcNow;
            MonthlyUsage.Clear();
            foreach (var row in await usage.GetMonthlyUsageAsync(now.Year, now.Month)) MonthlyUsage.Add(row);
            // The month's total in cents is divided by 100 and shown with two decimals after the
            // euro sign.
            MonthTotalText = $"Deze maand: €{await usage.GetCurrentMonthTotalCentsAsync() / 100:F2}";
        });
        // Loaded after the settings scope is disposed, because StyleProfileViewModel opens scopes
        // of its own.
        await StyleProfile.LoadAsync();
    }

    [RelayCommand]
    private async Task Save()
    {
        // All writes share one scope and run one after another in this order.
        await InScopeAsync(async sp =>
        {
            var secrets = sp.GetRequiredService<ISecretStore>();
            var settings = sp.GetRequiredService<ApplicationSettingsService>();
            // An emptied key is removed, so the AI jobs skip that provider again.
            foreach (var (key, value) in new[] { (OpenAiKey, OpenAiApiKey), (AnthropicKey, AnthropicApiKey) })
            {
                // A kept key is trimmed before storing, so spaces copied along with it are not
                // saved.
                if (string.IsNullOrWhiteSpace(value)) await secrets.DeleteAsync(key);
                else await secrets.StoreAsync(key, value.Trim());
            }
            // Stored under the category "AI".
            await settings.SetAsync("PreferredAiProvider", PreferredAiProvider, "AI");
            await settings.SetTestModeAsync(IsTestMode);
            await settings.SetCloseToTrayAsync(CloseToTray);
            await settings.SetSyncIntervalMinutesAsync(SyncIntervalMinutes);
            await settings.SetAutoUpdateEnabledAsync(AutoUpdateEnabled);
            await settings.SetAiClassificationEnabledAsync(AiClassificationEnabled);
            await settings.SetAiSummarizationEnabledAsync(AiSummarizationEnabled);
            await settings.SetAiDraftCreationEnabledAsync(AiDraftCreationEnabled);
            await settings.SetAiAttachmentAnalysisEnabledAsync(AiAttachmentAnalysisEnabled);
            await settings.SetAiClassificationInstructionsAsync(AiClassificationInstructions);
            await settings.SetMcpSendMailEnabledAsync(McpSendMailEnabled);
            await settings.SetReaderFontFamilyAsync(ReaderFontFamily);
            await settings.SetReaderFontSizeAsync(ReaderFontSize);
        });
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
