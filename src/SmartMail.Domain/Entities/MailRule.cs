namespace SmartMail.Domain.Entities;

/// <summary>
/// A user rule: ConditionType and Action hold the names MailRuleEngine knows; Priority orders
/// the rules, lowest first.
/// </summary>
public class MailRule
{
    public int Id { get; set; }
    public int? AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ConditionType { get; set; } = string.Empty;
    public string ConditionValue { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? ActionValue { get; set; }
    public int Priority { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
}
