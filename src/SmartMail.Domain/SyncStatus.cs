/*
 * Whether an item matches the server, awaits syncing, or hit an error.
 */
namespace SmartMail.Domain;

public enum SyncStatus
{
    Synced,
    PendingSync,
    Error
}
