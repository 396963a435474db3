/*
 * Owns the three pane models and UpdateService, connects the navigation to the message list, and
 * keeps the status bar and the test-mode switch. InitializeAsync reads test mode first, then loads
 * the detail settings and the navigation tree. Status texts sent from anywhere arrive through the
 * weak messenger and are applied on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Desktop.Services;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The main window's model: the three panes, the status bar, test mode (kept in the TestMode
/// setting) and the updates. Choosing a folder, or the combined inbox, in the navigation loads it
/// in the message list.
/// </summary>
public partial class MainViewModel : ScopedViewModel, IRecipient<StatusTextChangedMessage>
{
    /// <summary>
    /// True while the stored value is being read, so setting IsTestModeActive during that read
    /// neither writes it back nor changes the status text.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _isTestModeActive;
    [ObservableProperty] private string _statusText = "Gereed";

    public NavigationViewModel Navigation { get; }
    public MessageListViewModel MessageList { get; }
    public MessageDetailViewModel MessageDetail { get; }
    public UpdateService Updates { get; }

    public MainViewModel(IServiceScopeFactory scopes, NavigationViewModel navigation, MessageListViewModel messageList,
        MessageDetailViewModel messageDetail, UpdateService updates) : base(scopes)
    {
        Navigation = navigation;
        MessageList = messageList;
        MessageDetail = messageDetail;
        Updates = updates;
        Navigation.PropertyChanged += async (_, e) =>
        {
            // Folder changes made while the navigation is reloading are ignored, so rebuilding the
            // tree does not reload the list for each change.
            if (e.PropertyName == nameof(NavigationViewModel.SelectedFolder) && !Navigation.IsReloading)
                await MessageList.LoadFolderAsync(Navigation.SelectedFolder?.Folder, Navigation.SelectedFolder?.IsCombinedInbox == true);
        };
        // RegisterAll subscribes this object to every message type it implements IRecipient for,
        // here StatusTextChangedMessage.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    public async Task InitializeAsync()
    {
        _loading = true;
        IsTestModeActive = await InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().IsTestModeAsync());
        _loading = false;
        await MessageDetail.LoadSettingsAsync();
        await Navigation.LoadAsync();
    }

    partial void OnIsTestModeActiveChanged(bool value)
    {
        if (_loading) return;
        // The setting is saved without waiting, and the status text changes at once.
        _ = InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().SetTestModeAsync(value));
        StatusText = value ? "Testmodus staat aan: er wordt niets verzonden." : "Testmodus staat uit.";
    }

    public void Receive(StatusTextChangedMessage message)
        => OnUiThread(() => { StatusText = message.Text; return Task.CompletedTask; });
}
