/*
 * Severity scale from Low to Critical, ordered so numeric comparisons follow severity.
 */
namespace SmartMail.Domain;

public enum RiskLevel
{
    Low,
    Medium,
    High,
    Critical
}
