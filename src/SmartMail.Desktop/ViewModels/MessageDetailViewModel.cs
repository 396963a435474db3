/*
 * Shows one message in the reading pane and lets the user answer it. Selection and open-by-id
 * messages arrive on the messenger, are moved to the UI thread and go through ShowAsync. ShowAsync
 * loads the message and its active draft in one scope, then fills the header, body, AI lines and
 * reply panel. A finished AI job reloads the same pair, refreshes only the AI parts, and may fill
 * the reply panel. Replies are sent through ComposeService, while reply all and forward are only
 * requested from whoever handles RequestComposeMessage; layout and font values come from
 * LoadSettingsAsync and are written back as the user changes them.
 */
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Exceptions;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The selected message: its HTML for the reader, the AI summary and classification, the AI
/// draft in the reply panel, and reply, reply all and forward through the compose window. The
/// reply panel's size and placement and the reader font are the user's settings.
/// </summary>
public partial class MessageDetailViewModel : ScopedViewModel,
    IRecipient<MessageSelectedMessage>, IRecipient<OpenMessageByIdMessage>, IRecipient<AiJobFinishedMessage>
{
    /// <summary>
    /// The message now shown. The AI job handler compares its Id to ignore jobs for other messages,
    /// and the compose and send commands do nothing while it is null.
    /// </summary>
    [ObservableProperty] private MailMessage? _message;
    [ObservableProperty] private string _htmlContent = string.Empty;
    [ObservableProperty] private string _header = string.Empty;
    [ObservableProperty] private string? _summaryText;
    [ObservableProperty] private string? _classificationText;
    [ObservableProperty] private Draft? _draft;
    [ObservableProperty] private string _replyText = string.Empty;
    [ObservableProperty] private bool _isReplyPanelOpen;
    [ObservableProperty] private bool _replyPanelBeside;
    /// <summary>
    /// These size defaults hold until LoadSettingsAsync replaces them with the stored values.
    /// </summary>
    [ObservableProperty] private double _replyPanelHeightPixels = 300;
    [ObservableProperty] private double _replyPanelWidthPixels = 380;
    [ObservableProperty] private string _readerFontFamily = "Segoe UI Variable";
    [ObservableProperty] private int _readerFontSize = 14;

    /// <summary>
    /// RegisterAll subscribes the instance for each IRecipient interface it implements, and the
    /// messenger holds it only by weak reference.
    /// </summary>
    public MessageDetailViewModel(IServiceScopeFactory scopes) : base(scopes)
        => WeakReferenceMessenger.Default.RegisterAll(this);

    public Task LoadSettingsAsync() => InScopeAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ApplicationSettingsService>();
        ReplyPanelBeside = await settings.GetReplyPanelBesideAsync();
        ReplyPanelHeightPixels = await settings.GetReplyPanelHeightAsync();
        ReplyPanelWidthPixels = await settings.GetReplyPanelWidthAsync();
        ReaderFontFamily = await settings.GetReaderFontFamilyAsync();
        ReaderFontSize = await settings.GetReaderFontSizeAsync();
    });

    public void Receive(MessageSelectedMessage message) => OnUiThread(() => ShowAsync(message.Message.Id));

    public void Receive(OpenMessageByIdMessage message) => OnUiThread(() => ShowAsync(message.MessageId));

    /// <summary>
    /// A finished AI job shows its results for the open message; a new AI draft fills the reply
    /// panel only while the user has not typed a reply.
    /// </summary>
    public void Receive(AiJobFinishedMessage message) => OnUiThread(async () =>
    {
        // Checked before the load so jobs on other messages cost no database call.
        if (Message?.Id != message.MessageId) return;
        var (found, draft) = await LoadAsync(message.MessageId);
        // Checked again after the await because the user may have opened another message while the
        // load ran.
        if (found is null || Message?.Id != message.MessageId) return;
        ShowAiResults(found);
        // A draft already shown, or any text typed in the reply box, is never replaced; only when
        // both are absent does the new draft fill the box and open the panel.
        if (Draft is null && draft is not null && string.IsNullOrWhiteSpace(ReplyText))
            (Draft, ReplyText, IsReplyPanelOpen) = (draft, draft.BodyText ?? string.Empty, true);
    });

    private Task<(MailMessage?, Draft?)> LoadAsync(int messageId) => InScopeAsync(async sp =>
    {
        var found = await sp.GetRequiredService<MessageService>().GetMessageAsync(messageId);
        // The draft is looked up only for a found message, so a missing id gives (null, null).
        var active = found is null ? null : await sp.GetRequiredService<IDraftRepository>().GetActiveForMessageAsync(messageId);
        return (found, active);
    });

    private void ShowAiResults(MailMessage message)
    {
        SummaryText = message.Summary?.SummaryText;
        // P0 formats with the current culture, so a confidence of 0.87 shows as 87 percent. The
        // prompt-injection note is added only when the flag is set, and a message without
        // classification gives null.
        ClassificationText = message.Classification is { } c
            ? $"{c.PrimaryClassification} ({c.ConfidenceScore:P0}), prioriteit {c.Priority}"
              + (c.IsPromptInjectionRisk ? " — let op: mogelijke promptinjectie" : string.Empty)
            : null;
    }

    private async Task ShowAsync(int messageId)
    {
        var (message, draft) = await LoadAsync(messageId);
        // Message and Draft are assigned before the null check, so an id that no longer exists
        // clears them.
        Message = message;
        Draft = draft;
        if (message is null) return;

        // The sent date is preferred over the received date and shown in local time in the short
        // general format; with neither date the date part is empty.
        Header = $"{message.Subject}\nVan: {message.SenderDisplayName} <{message.SenderAddress}>   {(message.DateSent ?? message.DateReceived)?.ToLocalTime():g}";
        ShowAiResults(message);
        // Without HTML, the plain text is HTML-encoded so characters such as < show as text, and
        // pre-wrap keeps its line breaks while wrapping long lines.
        HtmlContent = message.BodyHtml
            ?? $"<html><body><pre style=\"white-space:pre-wrap\">{WebUtility.HtmlEncode(message.BodyText ?? string.Empty)}</pre></body></html>";
        ReplyText = draft?.BodyText ?? string.Empty;
        // The panel opens by itself only when an AI draft already exists.
        IsReplyPanelOpen = draft is not null;
        WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage(
            draft is null ? $"Bericht: {message.Subject}" : $"Bericht: {message.Subject} — AI-concept klaar"));
    }

    /// <summary>Ctrl+R.</summary>
    [RelayCommand]
    private void Reply() => Compose(replyAll: false, forward: false);

    /// <summary>Ctrl+Shift+R.</summary>
    [RelayCommand]
    private void ReplyAll() => Compose(replyAll: true, forward: false);

    /// <summary>Ctrl+L.</summary>
    [RelayCommand]
    private void Forward() => Compose(replyAll: false, forward: true);

    private void Compose(bool replyAll, bool forward)
    {
        // The two flags choose reply, reply all or forward for whoever handles
        // RequestComposeMessage.
        if (Message is not null)
            WeakReferenceMessenger.Default.Send(new RequestComposeMessage(Message, replyAll, forward));
    }

    [RelayCommand]
    private void ToggleReplyPanel() => IsReplyPanelOpen = !IsReplyPanelOpen;

    [RelayCommand]
    private Task ToggleReplyPlacement()
    {
        ReplyPanelBeside = !ReplyPanelBeside;
        // The flipped value is stored at once, so the placement survives a restart.
        return InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().SetReplyPanelBesideAsync(ReplyPanelBeside));
    }

    /// <summary>
    /// Ctrl+Enter in the reply panel: sends the reply to the sender; the original then moves to
    /// Afgehandeld and the AI draft is marked sent. Test mode refuses, and says so.
    /// </summary>
    [RelayCommand]
    private async Task SendReply()
    {
        if (Message is null || string.IsNullOrWhiteSpace(ReplyText)) return;
        // A draft's subject wins. Otherwise "Re: " is prefixed unless the subject already starts
        // with it in any case: "Offerte" becomes "Re: Offerte", "re: Offerte" stays, and a null
        // subject gives "Re: ".
        var subject = Draft?.Subject ?? (Message.Subject?.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) == true
            ? Message.Subject : $"Re: {Message.Subject}");
        // The HTML part is the same text, encoded and wrapped in pre-wrap, so markup typed in the
        // reply is sent as literal text.
        var html = $"<div style=\"white-space:pre-wrap;\">{WebUtility.HtmlEncode(ReplyText)}</div>";
        try
        {
            // The reply goes only to the sender, with empty Cc and Bcc, and carries the original's
            // Id. A missing sender address becomes an empty string.
            await InScopeAsync(sp => sp.GetRequiredService<ComposeService>().SendAsync(new ComposeRequest(
                Message.AccountId, [Message.SenderAddress ?? string.Empty], [], [], subject, ReplyText, html, Message.Id)));
            WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage("Antwoord verzonden"));
            IsReplyPanelOpen = false;
            // MessageListViewModel reloads on this message, so the list shows the original in its
            // new folder.
            WeakReferenceMessenger.Default.Send(new MessageMovedMessage(Message.Id));
        }
        catch (TestModeException ex)
        {
            // The test-mode text is shown as it is, while other failures get a prefix; in both
            // cases the panel stays open and the reply text is kept.
            WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage(ex.Message));
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage($"Verzenden mislukt: {ex.Message}"));
        }
    }

    public async Task SaveReplyPanelHeightAsync(double height)
    {
        // The property is updated before the write, so the view shows the new size even while it
        // is being stored.
        ReplyPanelHeightPixels = height;
        await InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().SetReplyPanelHeightAsync(height));
    }

    public async Task SaveReplyPanelWidthAsync(double width)
    {
        ReplyPanelWidthPixels = width;
        await InScopeAsync(sp => sp.GetRequiredService<ApplicationSettingsService>().SetReplyPanelWidthAsync(width));
    }
}
