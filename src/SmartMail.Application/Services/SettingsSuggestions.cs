/*
 * Value records of suggested IMAP and SMTP settings; SMTP takes a security enum, IMAP a bool.
 */
namespace SmartMail.Application.Services;

public record ImapSettingsSuggestion(string Host, int Port, bool UseSsl, string Beschrijving);
public record SmtpSettingsSuggestion(string Host, int Port, Domain.SmtpSecurity Security, string Beschrijving);
