/*
 * States of a permission request, including a TimedOut outcome.
 */
namespace SmartMail.Domain;

public enum PermissionRequestStatus
{
    Pending,
    Approved,
    Denied,
    TimedOut
}
