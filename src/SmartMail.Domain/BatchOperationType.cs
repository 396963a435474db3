/*
 * Actions a batch operation can apply, from moving mail to marking spam.
 */
namespace SmartMail.Domain;

public enum BatchOperationType
{
    Move,
    MarkRead,
    MarkUnread,
    Delete,
    Send,
    Classify,
    MarkHandled,
    MarkSpam
}
