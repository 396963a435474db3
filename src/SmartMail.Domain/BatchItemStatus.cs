/*
 * Outcome of a single item within a batch operation; Pending is zero.
 */
namespace SmartMail.Domain;

public enum BatchItemStatus
{
    Pending,
    Completed,
    Failed,
    Skipped
}
