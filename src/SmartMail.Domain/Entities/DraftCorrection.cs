namespace SmartMail.Domain.Entities;

/// <summary>
/// One change the user made to an AI draft before sending it.
/// </summary>
public class DraftCorrection
{
    public int Id { get; set; }
    public int DraftId { get; set; }
    public int AccountId { get; set; }
    public StyleProfileChangeType ChangeType { get; set; }
    public string? OriginalText { get; set; }
    public string? CorrectedText { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Draft? Draft { get; set; }
}
