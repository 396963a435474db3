using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.ViewModels;

/// <summary>One folder in the navigation, with its unread count.</summary>
public partial class FolderNodeViewModel(MailAccount account, MailFolder folder, int unreadCount) : ObservableObject
{
    public MailAccount Account { get; } = account;
    public MailFolder Folder { get; } = folder;
    public string DisplayName => string.IsNullOrEmpty(Folder.DisplayName) ? Folder.Name : Folder.DisplayName;

    [ObservableProperty] private int _unreadCount = unreadCount;
}

/// <summary>
/// The accounts and their folders, with unread counts kept up to date by the messages of the
/// other panes and the sync. F5 asks the sync for every account.
/// </summary>
public partial class NavigationViewModel : ScopedViewModel,
    IRecipient<AccountsChangedMessage>, IRecipient<FolderUnreadChangedMessage>, IRecipient<SyncCompletedMessage>,
    IRecipient<BulkActionCompletedMessage>, IRecipient<MessageMovedMessage>
{
    private readonly MailSyncTrigger _syncTrigger;

    [ObservableProperty] private FolderNodeViewModel? _selectedFolder;

    public ObservableCollection<FolderNodeViewModel> Folders { get; } = [];

    public NavigationViewModel(IServiceScopeFactory scopes, MailSyncTrigger syncTrigger) : base(scopes)
    {
        _syncTrigger = syncTrigger;
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    public async Task LoadAsync()
    {
        var selectedId = SelectedFolder?.Folder.Id;
        var nodes = await InScopeAsync(async sp =>
        {
            var result = new List<FolderNodeViewModel>();
            foreach (var account in await sp.GetRequiredService<IMailAccountRepository>().GetAllActiveAsync())
            {
                var unread = await sp.GetRequiredService<IMailRepository>().CountUnreadByFolderAsync(account.Id);
                result.AddRange((await sp.GetRequiredService<IMailFolderRepository>().GetByAccountAsync(account.Id))
                    .OrderBy(f => f.FolderType).ThenBy(f => f.SortOrder).ThenBy(f => f.DisplayName)
                    .Select(f => new FolderNodeViewModel(account, f, unread.GetValueOrDefault(f.Id))));
            }
            return result;
        });

        Folders.Clear();
        foreach (var node in nodes) Folders.Add(node);
        SelectedFolder = nodes.FirstOrDefault(n => n.Folder.Id == selectedId)
            ?? nodes.FirstOrDefault(n => n.Folder.FolderType == FolderType.Inbox);
    }

    [RelayCommand]
    private void AddAccount() => WeakReferenceMessenger.Default.Send(new RequestAddAccountMessage());

    [RelayCommand]
    private void EditAccount(MailAccount? account)
    {
        if (account is not null) WeakReferenceMessenger.Default.Send(new RequestEditAccountMessage(account.Id));
    }

    /// <summary>F5: every account is synced in the background.</summary>
    [RelayCommand]
    private void SyncAll()
    {
        foreach (var accountId in Folders.Select(f => f.Account.Id).Distinct())
            _syncTrigger.RequestSync(accountId);
        WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage("Synchroniseren…"));
    }

    [RelayCommand]
    private void MarkAllRead(FolderNodeViewModel? folder)
    {
        if (folder is not null) WeakReferenceMessenger.Default.Send(new MarkFolderAllReadMessage(folder.Folder));
    }

    public void Receive(AccountsChangedMessage message) => OnUiThread(LoadAsync);

    public void Receive(SyncCompletedMessage message) => OnUiThread(LoadAsync);

    public void Receive(BulkActionCompletedMessage message) => OnUiThread(RefreshCountsAsync);

    public void Receive(MessageMovedMessage message) => OnUiThread(RefreshCountsAsync);

    /// <summary>After messages moved, every folder's count is read again.</summary>
    private async Task RefreshCountsAsync()
    {
        foreach (var group in Folders.GroupBy(f => f.Account.Id).ToList())
        {
            var unread = await InScopeAsync(sp => sp.GetRequiredService<IMailRepository>().CountUnreadByFolderAsync(group.Key));
            foreach (var node in group) node.UnreadCount = unread.GetValueOrDefault(node.Folder.Id);
        }
    }

    public void Receive(FolderUnreadChangedMessage message) => OnUiThread(() =>
    {
        var node = Folders.FirstOrDefault(f => f.Folder.Id == message.FolderId);
        if (node is not null) node.UnreadCount = Math.Max(0, node.UnreadCount + message.Delta);
        return Task.CompletedTask;
    });
}
