/*
 * Kinds of notification, from new drafts to errors and budget warnings.
 */
namespace SmartMail.Domain;

public enum NotificationType
{
    NewDraft,
    SyncError,
    AiError,
    SpamDetected,
    BudgetWarning,
    GeneralInfo
}
