namespace SmartMail.Domain.Entities;

/// <summary>
/// A sender entry matched by address or by domain, depending on IsDomain.
/// </summary>
public class TrustedSender
{
    public int Id { get; set; }
    /// <summary>
    /// Null makes the entry global, for every account.
    /// </summary>
    public int? AccountId { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool IsDomain { get; set; }
    public string AddedBy { get; set; } = "User";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
}
