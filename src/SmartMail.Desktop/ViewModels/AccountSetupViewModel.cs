/*
 * Holds every account field as a bindable property, with Step moving between the wizard pages.
 * Each connection test calls AccountService in a fresh scope with the values currently in the
 * fields. It stores any working alternative that comes back and turns the result into a message;
 * applying a suggestion copies it into the fields and clears it. InitializeForEditAsync fills the
 * fields and switches to edit mode, which makes Save update instead of create. After saving, the
 * view model broadcasts AccountsChangedMessage, requests a sync for the account id and raises
 * CloseRequested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Domain;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The account wizard: step 1 the account, step 2 IMAP, step 3 SMTP and the signature. Each
/// connection test suggests settings that work when the entered ones fail. Saving creates or
/// updates the account, announces it and asks for its first sync.
/// </summary>
public partial class AccountSetupViewModel(IServiceScopeFactory scopes, MailSyncTrigger syncTrigger) : ScopedViewModel(scopes)
{
    /// <summary>
    /// Null for a new account; set only by InitializeForEditAsync when the account is found, and
    /// then read by IsEditMode and Save.
    /// </summary>
    private int? _accountId;

    public event EventHandler? CloseRequested;

    public SmtpSecurity[] SmtpSecurities { get; } = Enum.GetValues<SmtpSecurity>();

    /// <summary>
    /// The attribute raises change notifications for the three IsStep flags whenever Step changes,
    /// so views bound to them switch pages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3))]
    private int _step = 1;

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsEditMode => _accountId.HasValue;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _emailAddress = string.Empty;
    [ObservableProperty] private string _imapHost = string.Empty;
    /// <summary>
    /// Starting values for a new account are IMAP on 993 with SSL and SMTP on 587 with StartTls;
    /// editing overwrites them.
    /// </summary>
    [ObservableProperty] private int _imapPort = 993;
    [ObservableProperty] private bool _imapUseSsl = true;
    [ObservableProperty] private string _imapUsername = string.Empty;
    [ObservableProperty] private string _imapPassword = string.Empty;
    [ObservableProperty] private bool _showImapPassword;
    [ObservableProperty] private string _smtpHost = string.Empty;
    [ObservableProperty] private int _smtpPort = 587;
    [ObservableProperty] private SmtpSecurity _smtpSecurity = SmtpSecurity.StartTls;
    [ObservableProperty] private string _smtpUsername = string.Empty;
    [ObservableProperty] private string _smtpPassword = string.Empty;
    [ObservableProperty] private bool _showSmtpPassword;
    [ObservableProperty] private string? _defaultSignature;
    [ObservableProperty] private string _imapTestResult = string.Empty;
    [ObservableProperty] private string _smtpTestResult = string.Empty;
    [ObservableProperty] private SuggestedConnectionSettings? _imapSuggestion;
    [ObservableProperty] private SuggestedConnectionSettings? _smtpSuggestion;

    public async Task InitializeForEditAsync(int accountId)
    {
        // The account and both stored passwords come back from one call; a null password becomes
        // an empty field.
        var (account, imapPassword, smtpPassword) = await InScopeAsync(sp =>
            sp.GetRequiredService<AccountService>().GetAccountWithCredentialsAsync(accountId));
        // For an unknown id the wizard stays in create mode with its default values.
        if (account is null) return;
        _accountId = accountId;
        // IsEditMode is computed from a plain field, so its change has to be announced by hand.
        OnPropertyChanged(nameof(IsEditMode));
        Name = account.Name; DisplayName = account.DisplayName; EmailAddress = account.EmailAddress;
        ImapHost = account.ImapHost; ImapPort = account.ImapPort; ImapUseSsl = account.ImapUseSsl;
        ImapUsername = account.ImapUsername; ImapPassword = imapPassword ?? string.Empty;
        SmtpHost = account.SmtpHost; SmtpPort = account.SmtpPort; SmtpSecurity = account.SmtpSecurity;
        SmtpUsername = account.SmtpUsername; SmtpPassword = smtpPassword ?? string.Empty;
        DefaultSignature = account.DefaultSignature;
    }

    [RelayCommand]
    private void Next()
    {
        // Step stays between 1 and 3: Next on step 3 and Back on step 1 do nothing.
        if (Step < 3) Step++;
    }

    [RelayCommand]
    private void Back()
    {
        if (Step > 1) Step--;
    }

    [RelayCommand]
    private async Task TestImap()
    {
        ImapTestResult = "Verbinding testen…";
        var result = await InScopeAsync(sp => sp.GetRequiredService<AccountService>()
            .TestImapAsync(ImapHost, ImapPort, ImapUseSsl, ImapUsername, ImapPassword));
        // The suggestion is taken from every result, so a result without an alternative clears an
        // earlier suggestion.
        ImapSuggestion = result.Alternatief;
        ImapTestResult = Describe(result);
    }

    [RelayCommand]
    private async Task TestSmtp()
    {
        SmtpTestResult = "Verbinding testen…";
        var result = await InScopeAsync(sp => sp.GetRequiredService<AccountService>()
            .TestSmtpAsync(SmtpHost, SmtpPort, SmtpSecurity, SmtpUsername, SmtpPassword));
        SmtpSuggestion = result.Alternatief;
        SmtpTestResult = Describe(result);
    }

    /// <summary>
    /// There are three cases: success gives a fixed text; a failure with an alternative gives the
    /// error plus that alternative's description; a failure without one gives the error message, or
    /// a fixed text when that is null.
    /// </summary>
    private static string Describe(ConnectionTestResult result)
        => result.Success ? "Verbinding geslaagd."
            : result.Alternatief is { } alt ? $"{result.ErrorMessage}\nWel gelukt: {alt.Beschrijving}."
            : result.ErrorMessage ?? "Verbinding mislukt.";

    [RelayCommand]
    private void ApplyImapSuggestion()
    {
        // Without a stored suggestion the command does nothing.
        if (ImapSuggestion is not { } s) return;
        (ImapHost, ImapPort, ImapUseSsl) = (s.Host, s.Port, s.UseSsl);
        ImapSuggestion = null;
    }

    [RelayCommand]
    private void ApplySmtpSuggestion()
    {
        if (SmtpSuggestion is not { } s) return;
        (SmtpHost, SmtpPort, SmtpSecurity) = (s.Host, s.Port, s.SmtpBeveiliging ?? SmtpSecurity);
        SmtpSuggestion = null;
    }

    [RelayCommand]
    private void ClearImapPassword() => ImapPassword = string.Empty;

    [RelayCommand]
    private void ClearSmtpPassword() => SmtpPassword = string.Empty;

    [RelayCommand]
    private async Task Save()
    {
        // Both branches yield the account id, the existing one on update and the created account's
        // Id on create, so the sync request below targets the saved account.
        var accountId = await InScopeAsync(async sp =>
        {
            var accounts = sp.GetRequiredService<AccountService>();
            if (_accountId is int id)
            {
                // The update request carries no EmailAddress, so in edit mode the address field is
                // not sent.
                await accounts.UpdateAccountAsync(id, new UpdateAccountRequest(Name, DisplayName, ImapHost, ImapPort, ImapUseSsl,
                    ImapUsername, ImapPassword, SmtpHost, SmtpPort, SmtpSecurity, SmtpUsername, SmtpPassword, DefaultSignature));
                return id;
            }
            return (await accounts.CreateAccountAsync(new CreateAccountRequest(Name, DisplayName, EmailAddress, ImapHost, ImapPort,
                ImapUseSsl, ImapUsername, ImapPassword, SmtpHost, SmtpPort, SmtpSecurity, SmtpUsername, SmtpPassword,
                DefaultSignature))).Id;
        });
        // Listeners are told first so they can reload the account list; then the sync is requested
        // and the window is closed.
        WeakReferenceMessenger.Default.Send(new AccountsChangedMessage());
        syncTrigger.RequestSync(accountId);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
