using SmartMail.Domain;

namespace SmartMail.Application.Services;

/// <summary>
/// Suggestie voor host/port/SSL, bv. bij verkeerde IMAP poort (143 i.p.v. 993) of SMTP 465/587.
/// </summary>
public record SuggestedConnectionSettings(
    string Host,
    int Port,
    bool UseSsl,
    string Beschrijving,
    SmtpSecurity? SmtpBeveiliging = null);

/// <summary>
/// Alternatief defaults to null, so a result without suggested settings can leave it out.
/// </summary>
public record ConnectionTestResult(
    bool Success,
    string? ErrorMessage = null,
    SuggestedConnectionSettings? Alternatief = null);
