/*
 * States a batch operation can be in; Preview is the default zero value.
 */
namespace SmartMail.Domain;

public enum BatchOperationStatus
{
    Preview,
    Approved,
    Running,
    Completed,
    Failed,
    Cancelled
}
