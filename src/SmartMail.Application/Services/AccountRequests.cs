using SmartMail.Domain;

namespace SmartMail.Application.Services;

/// <summary>
/// Request model for creating a new account.
/// </summary>
public record CreateAccountRequest(
    string Name,
    string DisplayName,
    string EmailAddress,
    string ImapHost,
    int ImapPort,
    bool ImapUseSsl,
    string ImapUsername,
    string ImapPassword,
    string SmtpHost,
    int SmtpPort,
    SmtpSecurity SmtpSecurity,
    string SmtpUsername,
    string SmtpPassword,
    string? DefaultSignature = null);

/// <summary>
/// Request model for updating an existing account.
/// </summary>
public record UpdateAccountRequest(
    string Name,
    string DisplayName,
    string ImapHost,
    int ImapPort,
    bool ImapUseSsl,
    string ImapUsername,
    string ImapPassword,
    string SmtpHost,
    int SmtpPort,
    SmtpSecurity SmtpSecurity,
    string SmtpUsername,
    string SmtpPassword,
    string? DefaultSignature);
