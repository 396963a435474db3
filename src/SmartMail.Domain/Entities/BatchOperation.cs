/*
 * Holds the record of a batch together with the per-message items that belong to it.
 */
namespace SmartMail.Domain.Entities;

/// <summary>
/// One action over many messages, previewed before it runs.
/// </summary>
public class BatchOperation
{
    public int Id { get; set; }
    public BatchOperationType OperationType { get; set; }
    public BatchOperationStatus Status { get; set; }
    public string? Parameters { get; set; }
    public string RequestedBy { get; set; } = "User";
    public int TotalItems { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Each item names one message and carries its own status and error text.
    /// </summary>
    public ICollection<BatchOperationItem> Items { get; set; } = new List<BatchOperationItem>();
}
