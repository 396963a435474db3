/*
 * Which address field a recipient belongs to: To, Cc or Bcc.
 */
namespace SmartMail.Domain;

public enum RecipientType
{
    To,
    Cc,
    Bcc
}
