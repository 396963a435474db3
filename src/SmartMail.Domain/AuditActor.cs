/*
 * Identifies who performed an audited action: user, Mcp, background work or system.
 */
namespace SmartMail.Domain;

public enum AuditActor
{
    User,
    Mcp,
    Background,
    System
}
