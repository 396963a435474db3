using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartMail.Application.Services;
using Velopack;

namespace SmartMail.Desktop.Services;

public enum UpdateStatus
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    ReadyToInstall,
    Failed
}

/// <summary>
/// Updates through Velopack. The feed is the "UpdateFeedUrl" setting; a copy that Velopack did
/// not install (a development run) only reports its version.
/// </summary>
public sealed partial class UpdateService(IServiceScopeFactory scopes, ILogger<UpdateService> logger) : ObservableObject
{
    private UpdateManager? _manager;
    private UpdateInfo? _pending;

    [ObservableProperty] private UpdateStatus _status = UpdateStatus.Idle;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string? _availableVersion;

    public bool IsInstalled => Manager()?.IsInstalled == true;

    public string CurrentVersion => Manager()?.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "onbekend";

    /// <summary>
    /// Checks the feed and downloads a newer version; true when one is ready to install. A manual
    /// check reports "up to date" too, a check at start stays quiet then.
    /// </summary>
    public async Task<bool> CheckAndDownloadAsync(bool manual)
    {
        var manager = Manager();
        if (manager is null || !manager.IsInstalled) return false;

        try
        {
            Status = UpdateStatus.Checking;
            StatusText = "Zoeken naar updates…";
            _pending = await manager.CheckForUpdatesAsync();
            if (_pending is null)
            {
                Status = UpdateStatus.UpToDate;
                StatusText = manual ? $"SmartMail {CurrentVersion} is de nieuwste versie." : string.Empty;
                return false;
            }

            AvailableVersion = _pending.TargetFullRelease.Version.ToString();
            Status = UpdateStatus.Downloading;
            StatusText = $"Versie {AvailableVersion} downloaden…";
            await manager.DownloadUpdatesAsync(_pending);
            Status = UpdateStatus.ReadyToInstall;
            StatusText = $"Versie {AvailableVersion} is klaar om te installeren.";
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Updatecontrole mislukt");
            Status = UpdateStatus.Failed;
            StatusText = $"Controleren op updates is mislukt: {ex.Message}";
            return false;
        }
    }

    public void ApplyAndRestart()
    {
        if (_manager is not null && _pending is not null)
            _manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
    }

    /// <summary>
    /// Without a feed, or for a copy that Velopack did not install, StatusText says why there are
    /// no updates, so it is set before IsInstalled or a check is read.
    /// </summary>
    private UpdateManager? Manager()
    {
        if (_manager is not null) return _manager;
        // Read off the UI thread, so blocking here cannot deadlock on the settings' continuation.
        var feed = Task.Run(async () =>
        {
            using var scope = scopes.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().GetAsync("UpdateFeedUrl");
        }).GetAwaiter().GetResult();
        if (string.IsNullOrWhiteSpace(feed))
        {
            StatusText = "Geen updatebron ingesteld.";
            return null;
        }
        _manager = new UpdateManager(feed);
        if (!_manager.IsInstalled) StatusText = "Deze installatie kan niet automatisch bijwerken.";
        return _manager;
    }
}
