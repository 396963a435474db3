/*
 * Kinds of mail folder; Custom covers folders outside the standard set.
 */
namespace SmartMail.Domain;

public enum FolderType
{
    Inbox,
    Drafts,
    Sent,
    Spam,
    Trash,
    Handled,
    Custom
}
