/*
 * States a draft passes through, from Preparing to Sent, Failed or Deleted.
 */
namespace SmartMail.Domain;

public enum DraftStatus
{
    Preparing,
    Ready,
    UserModified,
    Outdated,
    Sent,
    Failed,
    Deleted
}
