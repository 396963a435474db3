/*
 * Gives typed read and write access to application settings that the repository stores as strings
 * under fixed keys. Each getter reads a key, parses the text and falls back to a built-in default
 * when the value is missing or fails its checks. Each setter formats the value and saves it under
 * the same key together with a category such as "General", "Sync", "AI", "MCP" or "Display".
 * Getter and setter must use identical key strings and matching formats, because the service keeps
 * no state beyond the repository and reads it again on every call.
 */
using SmartMail.Domain.Interfaces;
using System.Globalization;

namespace SmartMail.Application.Services;

/// <summary>
/// Wraps ISettingsRepository with typed helpers for application settings.
/// </summary>
public class ApplicationSettingsService
{
    private readonly ISettingsRepository _settings;

    public ApplicationSettingsService(ISettingsRepository settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Returns true when Test Mode is enabled.
    /// </summary>
    public async Task<bool> IsTestModeAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("TestMode", ct);
        // Opt-in rule: only a stored "true" in any letter case enables Test Mode, so a missing
        // value, "false" or any other text gives false.
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetTestModeAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("TestMode", enabled ? "true" : "false", "General", ct);
    }

    /// <summary>
    /// Returns the configured sync interval in minutes, defaulting to 5.
    /// </summary>
    public async Task<int> GetSyncIntervalMinutesAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("SyncIntervalMinutes", ct);
        // int.TryParse uses the current culture and fails on null, so a missing or non-numeric
        // value gives 5; there is no range check, so a stored "0" or "-3" comes back unchanged.
        return int.TryParse(value, out int mins) ? mins : 5;
    }

    public async Task SetSyncIntervalMinutesAsync(int minutes, CancellationToken ct = default)
    {
        await _settings.SetAsync("SyncIntervalMinutes", minutes.ToString(), "Sync", ct);
    }

    public async Task<bool> GetCloseToTrayAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("CloseToTray", ct);
        // A missing value is treated as "false", so the result is true only when the stored text
        // equals "true" ignoring case.
        return string.Equals(value ?? "false", "true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetCloseToTrayAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("CloseToTray", enabled ? "true" : "false", "General", ct);
    }

    /// <summary>Returns true when automatic update checking is enabled (default: true).</summary>
    public async Task<bool> GetAutoUpdateEnabledAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("AutoUpdateEnabled", ct);
        // Opt-out rule: only a stored "false" in any letter case disables updates. For example,
        // null (never saved) gives true, "FALSE" gives false and "no" gives true.
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetAutoUpdateEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("AutoUpdateEnabled", enabled ? "true" : "false", "General", ct);
    }

    /// <summary>
    /// Reads a decimal setting by key, returning <paramref name="defaultValue"/> when absent or unparseable.
    /// </summary>
    public async Task<decimal> GetDecimalAsync(string key, decimal defaultValue, CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync(key, ct);
        // Parsing uses the current culture, unlike the reply-panel sizes further down, which use
        // the invariant culture.
        return decimal.TryParse(value, out decimal result) ? result : defaultValue;
    }

    public async Task<bool> GetAiClassificationEnabledAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("AiClassificationEnabled", ct);
        // Same opt-out rule as auto-update: a missing value enables classification. The
        // summarization, draft-creation and attachment-analysis getters below follow the same
        // rule.
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetAiClassificationEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("AiClassificationEnabled", enabled ? "true" : "false", "AI", ct);
    }

    public async Task<bool> GetAiSummarizationEnabledAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("AiSummarizationEnabled", ct);
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetAiSummarizationEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("AiSummarizationEnabled", enabled ? "true" : "false", "AI", ct);
    }

    public async Task<bool> GetAiDraftCreationEnabledAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("AiDraftCreationEnabled", ct);
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetAiDraftCreationEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("AiDraftCreationEnabled", enabled ? "true" : "false", "AI", ct);
    }

    public async Task<bool> GetAiAttachmentAnalysisEnabledAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("AiAttachmentAnalysisEnabled", ct);
        return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetAiAttachmentAnalysisEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("AiAttachmentAnalysisEnabled", enabled ? "true" : "false", "AI", ct);
    }

    public async Task<string> GetAiClassificationInstructionsAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("AiClassificationInstructions", ct);
        // A missing key is returned as an empty string, so callers never receive null
        // instructions.
        return value ?? string.Empty;
    }

    public async Task SetAiClassificationInstructionsAsync(string instructions, CancellationToken ct = default)
    {
        await _settings.SetAsync("AiClassificationInstructions", instructions, "AI", ct);
    }

    /// <summary>Returns true when the MCP send_mail tool is allowed (default: false).</summary>
    public async Task<bool> GetMcpSendMailEnabledAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("McpSendMailEnabled", ct);
        // Opt-in rule, unlike the AI toggles: the MCP send_mail tool stays off until "true" has
        // been stored.
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetMcpSendMailEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        await _settings.SetAsync("McpSendMailEnabled", enabled ? "true" : "false", "MCP", ct);
    }

    /// <summary>
    /// Returns the font family used in the mail reader and reply box (default: "Segoe UI Variable").
    /// </summary>
    public async Task<string> GetReaderFontFamilyAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("ReaderFontFamily", ct);
        // Only null falls back to the default font, so a stored empty string is returned as it is.
        return value ?? "Segoe UI Variable";
    }

    public async Task SetReaderFontFamilyAsync(string fontFamily, CancellationToken ct = default)
    {
        await _settings.SetAsync("ReaderFontFamily", fontFamily, "Display", ct);
    }

    /// <summary>
    /// Returns whether the reply panel is docked to the right of the reader, defaulting to false.
    /// </summary>
    public async Task<bool> GetReplyPanelBesideAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("ReplyPanelBeside", ct);
        // Opt-in rule: the panel sits at the bottom unless "true" has been stored.
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetReplyPanelBesideAsync(bool beside, CancellationToken ct = default)
    {
        await _settings.SetAsync("ReplyPanelBeside", beside ? "true" : "false", "Display", ct);
    }

    /// <summary>
    /// Returns the reply panel height in pixels (used when docked at the bottom), defaulting to 300.
    /// </summary>
    public async Task<double> GetReplyPanelHeightAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("ReplyPanelHeight", ct);
        // Parsing uses the invariant culture with NumberStyles.Any, so "250.5" gives 250.5. Values
        // below 80 fall back to 300, so "50" gives 300. "NaN" also gives 300, because the
        // comparison NaN >= 80 is false.
        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double height) && height >= 80
            ? height : 300;
    }

    public async Task SetReplyPanelHeightAsync(double height, CancellationToken ct = default)
    {
        // Writing with the invariant culture matches the invariant parse in the getter, so "." is
        // always the decimal separator.
        await _settings.SetAsync("ReplyPanelHeight", height.ToString(CultureInfo.InvariantCulture), "Display", ct);
    }

    /// <summary>
    /// Returns the reply panel width in pixels (used when docked to the right), defaulting to 380.
    /// </summary>
    public async Task<double> GetReplyPanelWidthAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("ReplyPanelWidth", ct);
        // Same parsing as the height, with a minimum of 100: "90" gives 380, while "420" is
        // returned as 420.
        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double width) && width >= 100
            ? width : 380;
    }

    public async Task SetReplyPanelWidthAsync(double width, CancellationToken ct = default)
    {
        await _settings.SetAsync("ReplyPanelWidth", width.ToString(CultureInfo.InvariantCulture), "Display", ct);
    }

    /// <summary>
    /// Returns the font size in points used in the mail reader and reply box (default: 14).
    /// </summary>
    public async Task<int> GetReaderFontSizeAsync(CancellationToken ct = default)
    {
        string? value = await _settings.GetAsync("ReaderFontSize", ct);
        // Accepts sizes from 8 to 32 inclusive and returns 14 for anything else, so "40" and a
        // missing value both give 14.
        return int.TryParse(value, out int size) && size >= 8 && size <= 32 ? size : 14;
    }

    public async Task SetReaderFontSizeAsync(int size, CancellationToken ct = default)
    {
        // The setter does not clamp, so an out-of-range size is stored but reads back as 14.
        await _settings.SetAsync("ReaderFontSize", size.ToString(), "Display", ct);
    }

    /// <summary>
    /// Returns the saved main-window placement (left, top, width, height and the WindowState),
    /// or NaN values with state "Normal" when nothing valid has been saved yet.
    /// </summary>
    public async Task<(double Left, double Top, double Width, double Height, string State)>
        GetWindowPlacementAsync(CancellationToken ct = default)
    {
        // The stored format is five comma-separated parts, "left,top,width,height,state".
        string? raw = await _settings.GetAsync("MainWindow_Placement", ct);
        if (raw is not null)
        {
            string[] parts = raw.Split(',');
            // For example, "100,50,1200,800,Maximized" gives (100, 50, 1200, 800, "Maximized").
            // The state part is passed through without validation.
            if (parts.Length == 5 &&
                double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double l) &&
                double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double t) &&
                double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double w) &&
                double.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double h))
                return (l, t, w, h, parts[4]);
        }

        // Reached when the key is missing, the part count is not five or any number fails to
        // parse. Callers receive NaN coordinates, which the summary above describes as meaning
        // nothing valid has been saved yet.
        return (double.NaN, double.NaN, double.NaN, double.NaN, "Normal");
    }

    public async Task SetWindowPlacementAsync(double left, double top, double width, double height,
        string state, CancellationToken ct = default)
    {
        var inv = CultureInfo.InvariantCulture;
        // Numbers are formatted with the invariant culture so that decimal points cannot add extra
        // commas. The state text is appended as it is, so a state containing a comma produces more
        // than five parts and later reads fall back to the NaN result.
        string value = $"{left.ToString(inv)},{top.ToString(inv)},{width.ToString(inv)},{height.ToString(inv)},{state}";
        await _settings.SetAsync("MainWindow_Placement", value, "Display", ct);
    }

    /// <summary>
    /// Raw pass-through for keys that have no typed helper; the value is returned unparsed and may
    /// be null.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
        => await _settings.GetAsync(key, ct);

    /// <summary>
    /// The category defaults to "General" when the caller does not pass one.
    /// </summary>
    public async Task SetAsync(string key, string value, string category = "General", CancellationToken ct = default)
        => await _settings.SetAsync(key, value, category, ct);
}
