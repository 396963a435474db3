/*
 * Collects the form fields into one ComposeRequest. InitializeAsync loads the accounts and, for a
 * reply or forward, the full original message. Forward copies the subject, a header block, the
 * body and any attachments still on disk. Reply sets To, an optional Cc, a Re: subject and a
 * quoted body, and remembers the original's id. Send checks the fields, sends, deletes the saved
 * draft if there is one, announces the result and closes. SaveDraft keeps the draft id so later
 * saves update the same draft.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Exceptions;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Domain;
using SmartMail.Domain.Entities;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// A new message, a reply, a reply to all or a forward. Send (Ctrl+Enter) goes through
/// ComposeService.SendAsync, which adds the account's signature; Ctrl+S saves a draft, also on
/// the server. A refusal in test mode is shown in the window.
/// </summary>
public partial class ComposeViewModel(IServiceScopeFactory scopes) : ScopedViewModel(scopes)
{
    /// <summary>
    /// Set only for replies; it goes into the request, and after sending it is announced as a
    /// MessageMovedMessage.
    /// </summary>
    private int? _inReplyToId;
    /// <summary>
    /// Null until the first SaveDraft; afterwards it is passed back so the same draft is updated,
    /// and it is deleted after a successful send.
    /// </summary>
    private int? _draftId;

    public event EventHandler? CloseRequested;

    public ObservableCollection<MailAccount> Accounts { get; } = [];
    public ObservableCollection<string> Attachments { get; } = [];

    [ObservableProperty] private MailAccount? _fromAccount;
    [ObservableProperty] private string _to = string.Empty;
    [ObservableProperty] private string _cc = string.Empty;
    [ObservableProperty] private string _bcc = string.Empty;
    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;

    public async Task InitializeAsync(MailMessage? inReplyTo = null, bool replyAll = false, bool forward = false)
    {
        // The original is reloaded by id rather than taken from the passed object, and the
        // accounts are loaded in the same scope.
        var (accounts, original) = await InScopeAsync(async sp => (
            await sp.GetRequiredService<AccountService>().GetAllAccountsAsync(),
            inReplyTo is null ? null : await sp.GetRequiredService<MessageService>().GetMessageAsync(inReplyTo.Id)));
        foreach (var account in accounts) Accounts.Add(account);
        // The original's account is preferred as sender; without an original, or when its account
        // is absent, the first account is used, and null when there are none.
        FromAccount = accounts.FirstOrDefault(a => a.Id == original?.AccountId) ?? accounts.FirstOrDefault();
        if (original is null) return;

        // The sent date is preferred over the received date; when both are missing, the date
        // prints as empty text.
        var when = (original.DateSent ?? original.DateReceived)?.ToLocalTime();
        if (forward)
        {
            Subject = $"Fw: {original.Subject}";
            Body = $"\n\n---------- Doorgestuurd bericht ----------\nVan: {original.SenderDisplayName} <{original.SenderAddress}>\n"
                + $"Datum: {when:g}\nOnderwerp: {original.Subject}\n\n{original.BodyText}";
            // Attachments whose local file is missing are left out without notice.
            foreach (var attachment in original.Attachments.Where(a => a.LocalPath is not null && File.Exists(a.LocalPath)))
                Attachments.Add(attachment.LocalPath!);
            return;
        }

        _inReplyToId = original.Id;
        To = original.SenderAddress ?? string.Empty;
        if (replyAll)
        {
            var own = FromAccount?.EmailAddress;
            // Cc gets every To and Cc recipient except the own address and the sender, who is
            // already in To, with case-insensitive duplicates removed. For example, a@x, A@X and
            // me@x with own address me@x give only a@x.
            Cc = string.Join(", ", original.Recipients
                .Where(r => r.RecipientType != RecipientType.Bcc)
                .Select(r => r.Address.Address)
                .Where(a => !string.Equals(a, own, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(a, original.SenderAddress, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }
        // A subject that already starts with Re:, in any case, is kept as it is, so replies do not
        // stack prefixes; a null subject gives a bare prefix.
        Subject = original.Subject?.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) == true
            ? original.Subject : $"Re: {original.Subject}";
        // Carriage returns are removed first so CRLF text splits cleanly on line feeds; each line
        // is then prefixed with "> ".
        var quoted = string.Join("\n", (original.BodyText ?? string.Empty).Replace("\r", string.Empty).Split('\n').Select(l => "> " + l));
        Body = $"\n\nOp {when:g} schreef {original.SenderDisplayName ?? original.SenderAddress}:\n{quoted}";
    }

    /// <summary>
    /// The HTML part is the plain body, HTML-encoded and wrapped in a pre-wrap div so line breaks
    /// and spaces show as typed. Callers check FromAccount for null before building.
    /// </summary>
    private ComposeRequest BuildRequest() => new(
        FromAccount!.Id, Addresses(To), Addresses(Cc), Addresses(Bcc), Subject, Body,
        $"<div style=\"white-space:pre-wrap;\">{WebUtility.HtmlEncode(Body)}</div>", _inReplyToId, Attachments.ToList());

    /// <summary>
    /// Commas and semicolons both separate addresses; for example "a@x; b@y, ,c@z" gives three
    /// trimmed entries, with the empty one dropped.
    /// </summary>
    private static List<string> Addresses(string text)
        => text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Ctrl+Enter.</summary>
    [RelayCommand]
    private async Task Send()
    {
        // Checked before any service call, so nothing is sent or saved without a sender and at
        // least one To address.
        if (FromAccount is null || Addresses(To).Count == 0)
        {
            StatusText = "Kies een afzender en vul minstens één ontvanger in.";
            return;
        }
        try
        {
            await InScopeAsync(async sp =>
            {
                var compose = sp.GetRequiredService<ComposeService>();
                await compose.SendAsync(BuildRequest());
                // The draft is deleted only after SendAsync returns, so a failed send keeps it.
                if (_draftId is int draftId) await compose.DeleteDraftAsync(draftId);
            });
            WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage($"Bericht verzonden: {Subject}"));
            if (_inReplyToId is int original) WeakReferenceMessenger.Default.Send(new MessageMovedMessage(original));
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (TestModeException ex)
        {
            // A test-mode refusal is shown with its own message; other failures get a prefix.
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = $"Verzenden mislukt: {ex.Message}";
        }
    }

    /// <summary>Ctrl+S.</summary>
    [RelayCommand]
    private async Task SaveDraft()
    {
        // Without a sender the draft is not saved, and no message is shown.
        if (FromAccount is null) return;
        var draft = await InScopeAsync(sp => sp.GetRequiredService<ComposeService>().SaveDraftAsync(BuildRequest(), _draftId));
        _draftId = draft.Id;
        StatusText = $"Concept opgeslagen om {DateTime.Now:t}";
    }

    [RelayCommand]
    private void AddAttachment()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Bijlage toevoegen" };
        if (dialog.ShowDialog() == true)
            foreach (var file in dialog.FileNames) Attachments.Add(file);
    }

    [RelayCommand]
    private void RemoveAttachment(string? path)
    {
        if (path is not null) Attachments.Remove(path);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
