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

/// <summary>
/// One entry in the navigation, with its unread count: a folder; an account that has no folders
/// yet (Folder null), so it can still be edited and synced; or the combined inbox (neither).
/// </summary>
public partial class FolderNodeViewModel(MailAccount? account, MailFolder? folder, int unreadCount) : ObservableObject
{
    public MailAccount? Account { get; } = account;
    public MailFolder? Folder { get; } = folder;
    public bool IsCombinedInbox => Account is null && Folder is null;
    public string DisplayName => Folder is null ? (Account is null ? "Alle inboxen" : "Nog geen mappen")
        : string.IsNullOrEmpty(Folder.DisplayName) ? Folder.Name : Folder.DisplayName;

    [ObservableProperty] private int _unreadCount = unreadCount;
}

/// <summary>
/// The combined inbox, then the accounts and their folders, with unread counts kept up to date by
/// the messages of the other panes and the sync. F5 asks the sync for every account. A reload keeps
/// the selection, and the message list loads again only when the selection names another entry.
/// </summary>
public partial class NavigationViewModel : ScopedViewModel,
    IRecipient<AccountsChangedMessage>, IRecipient<FolderUnreadChangedMessage>, IRecipient<SyncCompletedMessage>,
    IRecipient<BulkActionCompletedMessage>, IRecipient<MessageMovedMessage>
{
    private readonly MailSyncTrigger _syncTrigger;

    [ObservableProperty] private FolderNodeViewModel? _selectedFolder;

    /// <summary>True while the entries are replaced, when the list drops its selection for a moment.</summary>
    public bool IsReloading { get; private set; }

    public ObservableCollection<FolderNodeViewModel> Folders { get; } = [];

    public NavigationViewModel(IServiceScopeFactory scopes, MailSyncTrigger syncTrigger) : base(scopes)
    {
        _syncTrigger = syncTrigger;
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    public async Task LoadAsync()
    {
        var selected = SelectedFolder;
        var nodes = await InScopeAsync(async sp =>
        {
            var result = new List<FolderNodeViewModel> { new(null, null, 0) };
            foreach (var account in await sp.GetRequiredService<IMailAccountRepository>().GetAllActiveAsync())
            {
                var unread = await sp.GetRequiredService<IMailRepository>().CountUnreadByFolderAsync(account.Id);
                var folders = await sp.GetRequiredService<IMailFolderRepository>().GetByAccountAsync(account.Id);
                if (folders.Count == 0) result.Add(new FolderNodeViewModel(account, null, 0));
                result.AddRange(folders
                    .OrderBy(f => f.FolderType).ThenBy(f => f.SortOrder).ThenBy(f => f.DisplayName)
                    .Select(f => new FolderNodeViewModel(account, f, unread.GetValueOrDefault(f.Id))));
            }
            return result;
        });

        IsReloading = true;
        Folders.Clear();
        foreach (var node in nodes) Folders.Add(node);
        SelectedFolder = nodes.FirstOrDefault(n => selected is not null && Key(n) == Key(selected))
            ?? nodes.FirstOrDefault(n => n.Folder?.FolderType == FolderType.Inbox);
        IsReloading = false;
        CountCombinedInbox();
        if (Key(SelectedFolder) != Key(selected)) OnPropertyChanged(nameof(SelectedFolder));
    }

    private static (int?, int?) Key(FolderNodeViewModel? node) => (node?.Account?.Id, node?.Folder?.Id);

    /// <summary>The combined inbox counts the unread mail of every inbox.</summary>
    private void CountCombinedInbox()
    {
        if (Folders.FirstOrDefault(f => f.IsCombinedInbox) is { } combined)
            combined.UnreadCount = Folders.Where(f => f.Folder?.FolderType == FolderType.Inbox).Sum(f => f.UnreadCount);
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
        foreach (var accountId in Folders.Where(f => f.Account is not null).Select(f => f.Account!.Id).Distinct())
            _syncTrigger.RequestSync(accountId);
        WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage("Synchroniseren…"));
    }

    [RelayCommand]
    private void MarkAllRead(FolderNodeViewModel? folder)
    {
        if (folder?.Folder is not null) WeakReferenceMessenger.Default.Send(new MarkFolderAllReadMessage(folder.Folder));
    }

    public void Receive(AccountsChangedMessage message) => OnUiThread(LoadAsync);

    public void Receive(SyncCompletedMessage message) => OnUiThread(LoadAsync);

    public void Receive(BulkActionCompletedMessage message) => OnUiThread(RefreshCountsAsync);

    public void Receive(MessageMovedMessage message) => OnUiThread(RefreshCountsAsync);

    /// <summary>After messages moved, every folder's count is read again.</summary>
    private async Task RefreshCountsAsync()
    {
        foreach (var group in Folders.Where(f => f.Folder is not null).GroupBy(f => f.Account!.Id).ToList())
        {
            var unread = await InScopeAsync(sp => sp.GetRequiredService<IMailRepository>().CountUnreadByFolderAsync(group.Key));
            foreach (var node in group) node.UnreadCount = unread.GetValueOrDefault(node.Folder!.Id);
        }
        CountCombinedInbox();
    }

    public void Receive(FolderUnreadChangedMessage message) => OnUiThread(() =>
    {
        var node = Folders.FirstOrDefault(f => f.Folder?.Id == message.FolderId);
        if (node is not null) node.UnreadCount = Math.Max(0, node.UnreadCount + message.Delta);
        CountCombinedInbox();
        return Task.CompletedTask;
    });
}
