/*
 * Transport security for SMTP: implicit SSL, a STARTTLS upgrade, or none.
 */
namespace SmartMail.Domain;

public enum SmtpSecurity
{
    Ssl,
    StartTls,
    None
}
