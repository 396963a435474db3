/*
 * Links a message to a shared MailAddress row; RecipientType gives that address's role on the
 * message.
 */
namespace SmartMail.Domain.Entities;

public class MessageRecipient
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    public int AddressId { get; set; }
    public RecipientType RecipientType { get; set; }

    public MailMessage? Message { get; set; }
    public MailAddress Address { get; set; } = null!;
}
