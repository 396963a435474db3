/*
 * Sends mail over SMTP and checks SMTP logins for a mail account. SendAsync builds the MIME
 * message from the request, gets an authenticated client from ConnectAsync, sends, then
 * disconnects with QUIT. TestConnectionAsync uses the same ConnectAsync path but turns any failure
 * into false. ConnectAsync reads the account password from the secret store before opening a
 * socket.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;

namespace SmartMail.Mail;

/// <summary>
/// Send-side adapter using <see cref="SmtpClient"/>. Keeps the connection
/// short-lived: a new connection is opened for every send.
/// </summary>
public class MailKitSmtpService : ISmtpService
{
    private readonly ISecretStore _secretStore;
    private readonly ILogger<MailKitSmtpService> _logger;

    public MailKitSmtpService(ISecretStore secretStore, ILogger<MailKitSmtpService> logger)
    {
        _secretStore = secretStore;
        _logger = logger;
    }

    public async Task SendAsync(SendMessageRequest request, CancellationToken ct = default)
    {
        // The message is built before connecting, so an unparseable address fails without any
        // network traffic.
        var message = BuildMimeMessage(request);

        // The using disposes the client even when sending throws, though the QUIT disconnect is
        // then skipped.
        using var client = await ConnectAsync(request.Account, ct);
        await client.SendAsync(message, ct);
        await client.DisconnectAsync(quit: true, ct);

        _logger.LogInformation("Mail verzonden via SMTP voor account {AccountId}", request.Account.Id);
    }

    public async Task<bool> TestConnectionAsync(MailAccount account, CancellationToken ct = default)
    {
        try
        {
            using var client = await ConnectAsync(account, ct);
            // Returns true only when the client is both connected and authenticated.
            var status = client.IsConnected && client.IsAuthenticated;
            await client.DisconnectAsync(quit: true, ct);
            return status;
        }
        catch
        {
            // Any exception, including a missing password, is reported as false instead of being
            // thrown.
            return false;
        }
    }

    private async Task<SmtpClient> ConnectAsync(MailAccount account, CancellationToken ct)
    {
        // The password is looked up under a per-account key; a null result throws before any
        // connection is attempted.
        var password = await _secretStore.RetrieveAsync($"SmartMail/smtp/{account.Id}", ct)
            ?? throw new InvalidOperationException($"Geen SMTP-wachtwoord gevonden voor account {account.Id}.");

        // Ssl uses TLS from the first byte, StartTls upgrades after the greeting, and any other
        // value connects without TLS.
        var secureOptions = account.SmtpSecurity switch
        {
            SmtpSecurity.Ssl => SecureSocketOptions.SslOnConnect,
            SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.None
        };

        var client = new SmtpClient();
        try
        {
            await client.ConnectAsync(account.SmtpHost, account.SmtpPort, secureOptions, ct);
            await client.AuthenticateAsync(account.SmtpUsername, password, ct);
        }
        catch
        {
            // A failed connect or login returns no client to dispose, so it is released here.
            client.Dispose();
            throw;
        }
        return client;
    }

    private static MimeMessage BuildMimeMessage(SendMessageRequest request)
    {
        var message = new MimeMessage();

        // The display name falls back to the account's name, but the sender address is always the
        // account's address.
        message.From.Add(new MailboxAddress(
            request.FromDisplayName ?? request.Account.DisplayName,
            request.Account.EmailAddress));

        foreach (var to in request.To)
        {
            message.To.Add(MailboxAddress.Parse(to));
        }

        foreach (var cc in request.Cc)
        {
            message.Cc.Add(MailboxAddress.Parse(cc));
        }

        foreach (var bcc in request.Bcc)
        {
            message.Bcc.Add(MailboxAddress.Parse(bcc));
        }

        message.Subject = request.Subject;

        var builder = new BodyBuilder();
        if (request.BodyHtml != null)
        {
            // The signature is appended only to the HTML body; without HTML the signature is
            // dropped.
            builder.HtmlBody = request.BodyHtml + (request.Signature ?? string.Empty);
        }

        // The text part is always set, empty when no text was given.
        builder.TextBody = request.BodyText ?? string.Empty;

        if (request.AttachmentPaths != null)
        {
            foreach (var path in request.AttachmentPaths)
            {
                // Paths that do not exist are skipped without error.
                if (File.Exists(path))
                {
                    builder.Attachments.Add(path);
                }
            }
        }

        message.Body = builder.ToMessageBody();
        return message;
    }
}
