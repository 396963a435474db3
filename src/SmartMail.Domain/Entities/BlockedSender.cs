/*
 * One blocked sender entry, either an address or a domain, optionally linked to an account.
 */
namespace SmartMail.Domain.Entities;

public class BlockedSender
{
    public int Id { get; set; }
    public int? AccountId { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool IsDomain { get; set; }
    public string AddedBy { get; set; } = "User";
    /// <summary>
    /// Set to the UTC time the object is constructed, not the time it is saved.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailAccount? Account { get; set; }
}
