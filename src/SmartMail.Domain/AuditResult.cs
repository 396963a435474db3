/*
 * Records whether an audited action succeeded, failed or was blocked.
 */
namespace SmartMail.Domain;

public enum AuditResult
{
    Success,
    Failed,
    Blocked
}
