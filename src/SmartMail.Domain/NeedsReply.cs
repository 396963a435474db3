/*
 * Whether a message needs a reply, with Unknown when undecided.
 */
namespace SmartMail.Domain;

public enum NeedsReply
{
    Yes,
    No,
    Unknown
}
