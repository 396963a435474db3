/*
 * Fills the message list for one folder, or for the inboxes of all active accounts, and turns the
 * user's actions on rows into service calls. ReloadAsync rebuilds the rows from the first page and
 * puts back the selected message by id, with _restoringSelection keeping that restore from opening
 * the message again. Choosing a row broadcasts it to the detail pane and marks it read, sending
 * unread-count deltas per folder. Bulk commands end with BulkActionCompletedMessage, which this
 * class also receives, so each bulk action ends in a reload; moves and syncs reload the same way.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The messages of the chosen folder, or of the combined inbox. Choosing one shows it and marks it
/// read; the actions work on every selected row, the bulk ones through BulkActionService. The list
/// reloads after a move, a bulk action or a sync, and keeps the selected message without opening
/// it again; a finished AI job shows its results in the message's row.
/// </summary>
public partial class MessageListViewModel : ScopedViewModel,
    IRecipient<MessageMovedMessage>, IRecipient<BulkActionCompletedMessage>, IRecipient<SyncCompletedMessage>,
    IRecipient<MarkFolderAllReadMessage>, IRecipient<AiJobFinishedMessage>
{
    /// <summary>
    /// Only page 1 is requested, so a folder shows at most its first 200 messages.
    /// </summary>
    private const int PageSize = 200;
    private MailFolder? _folder;
    private bool _combinedInbox;
    /// <summary>
    /// Set only while ReloadAsync restores the selection, so OnSelectedMessageChanged can tell a
    /// restore from the user's choice.
    /// </summary>
    private bool _restoringSelection;

    [ObservableProperty] private MessageItemViewModel? _selectedMessage;

    public ObservableCollection<MessageItemViewModel> Messages { get; } = [];

    public MessageListViewModel(IServiceScopeFactory scopes) : base(scopes)
        => WeakReferenceMessenger.Default.RegisterAll(this);

    /// <summary>With combinedInbox, the inboxes of every active account in place of one folder.</summary>
    public async Task LoadFolderAsync(MailFolder? folder, bool combinedInbox = false)
    {
        _folder = folder;
        _combinedInbox = combinedInbox;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var selectedId = SelectedMessage?.Message.Id;
        // Combined mode asks for the ids of every active account. With no folder and no combined
        // mode, the list is empty.
        var messages = _combinedInbox
            ? await InScopeAsync(async sp => await sp.GetRequiredService<MessageService>().GetCombinedInboxAsync(
                (await sp.GetRequiredService<IMailAccountRepository>().GetAllActiveAsync()).Select(a => a.Id).ToList(), 1, PageSize))
            : _folder is null
            ? []
            : await InScopeAsync(sp => sp.GetRequiredService<MessageService>().GetMessagesAsync(_folder.Id, 1, PageSize));
        Messages.Clear();
        foreach (var message in messages) Messages.Add(new MessageItemViewModel(message));
        _restoringSelection = true;
        // Rows are new objects after each reload, so this assignment raises the change handler. A
        // message no longer in the list leaves nothing selected, and with no earlier selection
        // nothing matches.
        SelectedMessage = Messages.FirstOrDefault(m => m.Message.Id == selectedId);
        _restoringSelection = false;
    }

    async partial void OnSelectedMessageChanged(MessageItemViewModel? value)
    {
        // The same message selected again after a reload is not opened again: the detail pane
        // keeps it, and a message the user marked unread stays unread.
        if (value is null || _restoringSelection) return;
        // MessageDetailViewModel answers this by loading and showing the message.
        WeakReferenceMessenger.Default.Send(new MessageSelectedMessage(value.Message, _folder?.FolderType));
        if (value.Message.IsRead) return;
        // Only an unread message costs a database call. The row and the folder count change only
        // after the write returns.
        await InScopeAsync(sp => sp.GetRequiredService<MessageService>().MarkAsReadAsync(value.Message.Id));
        value.Message.IsRead = true;
        value.RefreshReadState();
        // A delta of -1 tells listeners that the folder has one unread message fewer.
        WeakReferenceMessenger.Default.Send(new FolderUnreadChangedMessage(value.Message.FolderId, -1));
    }

    /// <summary>The rows the user selected, or the current one.</summary>
    private List<MessageItemViewModel> Selection()
    {
        var selected = Messages.Where(m => m.IsSelected).ToList();
        // Checked rows win. With none checked the current row is used, and with neither the result
        // is empty.
        if (selected.Count == 0 && SelectedMessage is not null) selected.Add(SelectedMessage);
        return selected;
    }

    private async Task BulkAsync(Func<BulkActionService, IReadOnlyList<int>, Task> action, string status)
    {
        var ids = Selection().Select(m => m.Message.Id).ToList();
        // Nothing selected means no service call and no status text.
        if (ids.Count == 0) return;
        await InScopeAsync(sp => action(sp.GetRequiredService<BulkActionService>(), ids));
        WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage($"{ids.Count} bericht(en) {status}"));
        // This class receives its own message here and reloads through ReloadAsync.
        WeakReferenceMessenger.Default.Send(new BulkActionCompletedMessage());
    }

    [RelayCommand]
    private Task MarkRead() => BulkAsync((bulk, ids) => bulk.MarkReadAsync(ids), "gemarkeerd als gelezen");

    /// <summary>Ctrl+U.</summary>
    [RelayCommand]
    private async Task MarkUnread()
    {
        // Each read message is marked in its own scope and sends +1 for its folder. Rows that are
        // already unread are skipped, and no reload follows.
        foreach (var item in Selection().Where(m => m.Message.IsRead))
        {
            await InScopeAsync(sp => sp.GetRequiredService<MessageService>().MarkAsUnreadAsync(item.Message.Id));
            item.Message.IsRead = false;
            item.RefreshReadState();
            WeakReferenceMessenger.Default.Send(new FolderUnreadChangedMessage(item.Message.FolderId, 1));
        }
    }

    /// <summary>Ctrl+E: to Afgehandeld.</summary>
    [RelayCommand]
    private Task MoveToHandled() => BulkAsync((bulk, ids) => bulk.MoveToHandledAsync(ids), "naar Afgehandeld verplaatst");

    /// <summary>Ctrl+J.</summary>
    [RelayCommand]
    private Task MoveToSpam() => BulkAsync((bulk, ids) => bulk.MoveToSpamAsync(ids), "naar Spam verplaatst");

    /// <summary>Ctrl+M: MainWindow shows the folder dialog and moves the message.</summary>
    [RelayCommand]
    private void MoveToFolder()
    {
        // Works on the current row only, not on the checked rows.
        if (SelectedMessage is not null)
            WeakReferenceMessenger.Default.Send(new RequestMoveToFolderMessage(SelectedMessage.Message));
    }

    [RelayCommand]
    private async Task BlockSender()
    {
        if (SelectedMessage is null) return;
        await InScopeAsync(sp => sp.GetRequiredService<SpamService>().MarkAsBlockedFromMessageAsync(SelectedMessage.Message.Id));
        WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage($"Afzender {SelectedMessage.SenderDisplay} geblokkeerd"));
        // Sent so the list reloads after blocking. Trusting sends no such message and leaves the
        // list as it is.
        WeakReferenceMessenger.Default.Send(new BulkActionCompletedMessage());
    }

    [RelayCommand]
    private async Task TrustSender()
    {
        if (SelectedMessage is null) return;
        await InScopeAsync(sp => sp.GetRequiredService<SpamService>().MarkAsTrustedFromMessageAsync(SelectedMessage.Message.Id));
        WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage($"Afzender {SelectedMessage.SenderDisplay} vertrouwd"));
    }

    public void Receive(MessageMovedMessage message) => OnUiThread(ReloadAsync);

    public void Receive(BulkActionCompletedMessage message) => OnUiThread(ReloadAsync);

    public void Receive(SyncCompletedMessage message) => OnUiThread(ReloadAsync);

    public void Receive(AiJobFinishedMessage message) => OnUiThread(async () =>
    {
        // Jobs for messages outside the loaded rows are ignored.
        var row = Messages.FirstOrDefault(m => m.Message.Id == message.MessageId);
        if (row is null) return;
        var stored = await InScopeAsync(sp => sp.GetRequiredService<MessageService>().GetMessageAsync(message.MessageId));
        if (stored is null) return;
        // A mail rule may have moved it; the list and the counts then load again.
        if (stored.FolderId != row.Message.FolderId)
        {
            WeakReferenceMessenger.Default.Send(new MessageMovedMessage(stored.Id));
            return;
        }
        (row.Message.Classification, row.Message.Summary, row.Message.Drafts) = (stored.Classification, stored.Summary, stored.Drafts);
        row.RefreshAiProperties();
    });

    public void Receive(MarkFolderAllReadMessage message) => OnUiThread(async () =>
    {
        var unread = await InScopeAsync(async sp =>
        {
            var messages = sp.GetRequiredService<MessageService>();
            // The unread count is taken before marking, in the same scope, because counted
            // afterwards it would be zero. With 7 unread, the delta sent is -7.
            var count = (await sp.GetRequiredService<IMailRepository>()
                .GetUnreadByFolderAsync(message.Folder.Id)).Count;
            await messages.MarkAllAsReadInFolderAsync(message.Folder.Id);
            return count;
        });
        WeakReferenceMessenger.Default.Send(new FolderUnreadChangedMessage(message.Folder.Id, -unread));
        // Only a list that shows the same folder reloads.
        if (_folder?.Id == message.Folder.Id) await ReloadAsync();
    });
}
