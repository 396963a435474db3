using Microsoft.Extensions.Logging;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using SmartMail.Application.Interfaces;

namespace SmartMail.Application.Services;

/// <summary>
/// Manages mail accounts: settings go to the repository, and the IMAP and SMTP passwords go to the
/// secret store under "SmartMail/imap/{Id}" and "SmartMail/smtp/{Id}".
/// </summary>
public class AccountService
{
    private readonly IMailAccountRepository _accountRepo;
    private readonly IImapService _imapService;
    private readonly ISmtpService _smtpService;
    private readonly ISecretStore _secretStore;
    private readonly ILogger<AccountService> _logger;

    public AccountService(
        IMailAccountRepository accountRepo,
        IImapService imapService, ISmtpService smtpService,
        ISecretStore secretStore,
        ILogger<AccountService> logger)
    {
        _accountRepo = accountRepo;
        _imapService = imapService; _smtpService = smtpService;
        _secretStore = secretStore;
        _logger = logger;
    }

    public async Task<MailAccount> CreateAccountAsync(CreateAccountRequest req, CancellationToken ct = default)
    {
        var account = new MailAccount
        {
            Name = req.Name, DisplayName = req.DisplayName,
            EmailAddress = req.EmailAddress,
            ImapHost = req.ImapHost, ImapPort = req.ImapPort,
            ImapUseSsl = req.ImapUseSsl, ImapUsername = req.ImapUsername,
            SmtpHost = req.SmtpHost, SmtpPort = req.SmtpPort,
            SmtpSecurity = req.SmtpSecurity, SmtpUsername = req.SmtpUsername,
            DefaultSignature = req.DefaultSignature,
        };

        // account.Id is read for the secret keys only after AddAsync, so any id the repository
        // assigns ends up in the key.
        await _accountRepo.AddAsync(account, ct);
        // Wachtwoorden in de secret store
        await _secretStore.StoreAsync($"SmartMail/imap/{account.Id}", req.ImapPassword, ct);
        await _secretStore.StoreAsync($"SmartMail/smtp/{account.Id}", req.SmtpPassword, ct);

        _logger.LogInformation("Account {Email} aangemaakt (id={Id})", req.EmailAddress, account.Id);
        return account;
    }

    /// <summary>
    /// Throws when the id is unknown. EmailAddress is never changed here, and the other fields are
    /// overwritten even when the request leaves them empty.
    /// </summary>
    public async Task UpdateAccountAsync(int accountId, UpdateAccountRequest req, CancellationToken ct = default)
    {
        var account = await _accountRepo.GetByIdAsync(accountId, ct)
            ?? throw new InvalidOperationException($"Account {accountId} niet gevonden.");

        account.Name = req.Name; account.DisplayName = req.DisplayName;
        account.ImapHost = req.ImapHost; account.ImapPort = req.ImapPort;
        account.ImapUseSsl = req.ImapUseSsl; account.ImapUsername = req.ImapUsername;
        account.SmtpHost = req.SmtpHost; account.SmtpPort = req.SmtpPort;
        account.SmtpSecurity = req.SmtpSecurity; account.SmtpUsername = req.SmtpUsername;
        account.DefaultSignature = req.DefaultSignature;

        await _accountRepo.UpdateAsync(account, ct);

        // A null or empty password leaves the stored secret untouched, so an edit form can leave
        // the password fields blank.
        if (!string.IsNullOrEmpty(req.ImapPassword))
            await _secretStore.StoreAsync($"SmartMail/imap/{accountId}", req.ImapPassword, ct);
        if (!string.IsNullOrEmpty(req.SmtpPassword))
            await _secretStore.StoreAsync($"SmartMail/smtp/{accountId}", req.SmtpPassword, ct);
    }

    public async Task DeleteAccountAsync(int accountId, CancellationToken ct = default)
    {
        // If deleting a secret fails after this, the account is already soft-deleted and the
        // secret stays behind.
        await _accountRepo.SoftDeleteAsync(accountId, ct);
        await _secretStore.DeleteAsync($"SmartMail/imap/{accountId}", ct);
        await _secretStore.DeleteAsync($"SmartMail/smtp/{accountId}", ct);
        _logger.LogInformation("Account {Id} verwijderd", accountId);
    }

    /// Test IMAP-verbinding direct zonder DB-account — voor setup-wizard.
    /// Geeft ook suggesties voor alternatieve beveiliging als de test faalt.
    public async Task<ConnectionTestResult> TestImapAsync(
        string host, int port, bool useSsl, string username, string password,
        CancellationToken ct = default)
    {
        var (ok, error) = await ProbeerImapAsync(host, port, useSsl, username, password, ct);
        if (ok) return new ConnectionTestResult(true);

        // Alternatives are tried in order and the first one that connects is returned as a
        // suggestion. The result is still false and carries the original error; errors from the
        // alternatives are discarded.
        foreach (var alt in ImapAlternatieven(host, port, useSsl))
        {
            var (altOk, _) = await ProbeerImapAsync(alt.Host, alt.Port, alt.UseSsl, username, password, ct);
            if (altOk) return new ConnectionTestResult(false, error, alt);
        }
        return new ConnectionTestResult(false, error, null);
    }

    /// Test SMTP-verbinding direct — voor setup-wizard. Inclusief suggesties bij falen.
    public async Task<ConnectionTestResult> TestSmtpAsync(
        string host, int port, SmtpSecurity security, string username, string password,
        CancellationToken ct = default)
    {
        var (ok, error) = await ProbeerSmtpAsync(host, port, security, username, password, ct);
        if (ok) return new ConnectionTestResult(true);

        // Same flow as the IMAP test: the first working alternative becomes the suggestion, with
        // the original error kept.
        foreach (var alt in SmtpAlternatieven(host, port, security))
        {
            var altSecurity = alt.SmtpBeveiliging ?? SmtpSecurity.StartTls;
            var (altOk, _) = await ProbeerSmtpAsync(alt.Host, alt.Port, altSecurity, username, password, ct);
            if (altOk) return new ConnectionTestResult(false, error, alt);
        }
        return new ConnectionTestResult(false, error, null);
    }

    /// Eén IMAP-poging; geeft het verzamelde 'waarom niet' als het faalt.
    private async Task<(bool Ok, string? Fout)> ProbeerImapAsync(
        string host, int port, bool useSsl, string username, string password, CancellationToken ct)
    {
        try
        {
            // Id -1 ties this throwaway account to the "-1" secret key written next, so the
            // connection test can find the password without a real account row.
            var tempAccount = new MailAccount
            {
                ImapHost = host,
                ImapPort = port,
                ImapUseSsl = useSsl,
                ImapUsername = username,
                Id = -1,
            };
            await _secretStore.StoreAsync("SmartMail/imap/-1", password, ct);
            // The finally block removes the temporary secret even when the test throws or is
            // cancelled.
            try
            {
                var ok = await _imapService.TestConnectionAsync(tempAccount, ct);
                // A plain false without an exception still gets a message, so a failed probe
                // always returns error text.
                return (ok, ok ? null : "Verbinding mislukt zonder foutdetails.");
            }
            finally
            {
                await _secretStore.DeleteAsync("SmartMail/imap/-1", ct);
            }
        }
        // Cancellation is passed on to the caller, not turned into a failed probe.
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "IMAP verbindingstest mislukt voor {Host}:{Port} ssl={Ssl}",
                host, port, useSsl);
            return (false, BeschrijfVerbindingsfout(ex));
        }
    }

    /// Eén SMTP-poging; geeft het verzamelde 'waarom niet' als het faalt.
    private async Task<(bool Ok, string? Fout)> ProbeerSmtpAsync(
        string host, int port, SmtpSecurity security, string username, string password,
        CancellationToken ct)
    {
        try
        {
            var tempAccount = new MailAccount
            {
                SmtpHost = host,
                SmtpPort = port,
                SmtpSecurity = security,
                SmtpUsername = username,
                Id = -1,
            };
            await _secretStore.StoreAsync("SmartMail/smtp/-1", password, ct);
            try
            {
                var ok = await _smtpService.TestConnectionAsync(tempAccount, ct);
                return (ok, ok ? null : "Verbinding mislukt zonder foutdetails.");
            }
            finally
            {
                await _secretStore.DeleteAsync("SmartMail/smtp/-1", ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "SMTP verbindingstest mislukt voor {Host}:{Port}", host, port);
            return (false, BeschrijfVerbindingsfout(ex));
        }
    }

    /// Zet een netwerkexceptie om naar een begrijpelijke, probleemarme melding.
    private static string BeschrijfVerbindingsfout(Exception ex)
    {
        // Exceptions are matched by exact type name, so subclasses do not match. Checks run in
        // order and the first match wins, so the specific cases must stay ahead of the IOException
        // and fallback branches.
        var type = ex.GetType().Name;
        var msg = ex.Message;

        if (type == "SslHandshakeException")
            return "SSL-handshake mislukt. Probeer zonder SSL of op een andere poort.";

        if (type == "AuthenticationException"
            || msg.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase))
            return "Authenticatie mislukt. Controleer gebruikersnaam en wachtwoord.";

        // The inner exception is checked too, because the socket error can arrive wrapped.
        if (ex is System.Net.Sockets.SocketException
            || ex.InnerException is System.Net.Sockets.SocketException)
            return $"Geen verbinding mogelijk met server. Controleer hostnaam en poort. ({msg})";

        if (ex is System.IO.IOException)
            return $"Verbindingsfout: {msg}";

        if (type == "ImapCommandException" || type == "SmtpCommandException")
            return $"Server weigerde verbinding: {msg}";

        if (type == "ImapProtocolException" || type == "SmtpProtocolException")
            return $"Protocolsfout: {msg}";

        // Anything unrecognised falls back to the raw exception message.
        return msg;
    }

    /// Mogelijke andere combinaties voor een IMAP-server, gesorteerd op waarschijnlijkheid:
    /// 993/SSL is de standaard, daarna oudere proprietaire servers op 143 met STARTTLS
    /// of geheel zonder beveiliging.
    private static IEnumerable<SuggestedConnectionSettings> ImapAlternatieven(
        string host, int port, bool useSsl)
    {
        (int Port, bool UseSsl, string Label)[] kandidaten =
        [
            (993, true,  "poort 993 met SSL"),
            (143, true,  "poort 143 met STARTTLS"),
            (143, false, "poort 143 zonder SSL"),
        ];
        foreach (var (p, ssl, label) in kandidaten)
        {
            // Skips the combination that just failed. For example, a failing 993/SSL yields 143
            // with SSL, then 143 without SSL, so the password goes unencrypted only as a last try.
            if (p == port && ssl == useSsl) continue;
            yield return new SuggestedConnectionSettings(host, p, ssl, label, null);
        }
    }

    /// Mogelijke andere combinaties voor SMTP: 587/STARTTLS is standaard, daarna
    /// 465/SSL en 25 zonder beveiliging (vaak nog gebruikt voor interne servers).
    private static IEnumerable<SuggestedConnectionSettings> SmtpAlternatieven(
        string host, int port, SmtpSecurity security)
    {
        (int Port, bool UseSsl, SmtpSecurity Security, string Label)[] kandidaten =
        [
            (587, true,  SmtpSecurity.StartTls, "poort 587 met STARTTLS"),
            (465, true,  SmtpSecurity.Ssl,      "poort 465 met SSL"),
            (25,  false, SmtpSecurity.None,     "poort 25 zonder beveiliging"),
        ];
        foreach (var (p, ssl, beveiliging, label) in kandidaten)
        {
            // Only port and security are compared; the UseSsl flag is just carried into the
            // suggestion. For example, a failing 587/StartTls yields 465/Ssl, then 25/None.
            if (p == port && beveiliging == security) continue;
            yield return new SuggestedConnectionSettings(host, p, ssl, label, beveiliging);
        }
    }

    public async Task<IReadOnlyList<MailAccount>> GetAllAccountsAsync(CancellationToken ct = default)
        => await _accountRepo.GetAllActiveAsync(ct);

    public async Task<(MailAccount? Account, string? ImapPassword, string? SmtpPassword)> GetAccountWithCredentialsAsync(
        int accountId, CancellationToken ct = default)
    {
        var account = await _accountRepo.GetByIdAsync(accountId, ct);
        // Unlike UpdateAccountAsync, an unknown id returns all nulls instead of throwing. The
        // passwords can be null as well.
        if (account is null) return (null, null, null);

        var imapPw = await _secretStore.RetrieveAsync($"SmartMail/imap/{accountId}", ct);
        var smtpPw = await _secretStore.RetrieveAsync($"SmartMail/smtp/{accountId}", ct);

        return (account, imapPw, smtpPw);
    }
}
