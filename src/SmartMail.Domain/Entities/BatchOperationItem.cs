/*
 * Records the outcome for one message within a BatchOperation.
 */
namespace SmartMail.Domain.Entities;

public class BatchOperationItem
{
    public int Id { get; set; }
    public int BatchOperationId { get; set; }
    public int MessageId { get; set; }
    public BatchItemStatus Status { get; set; }
    public string? ErrorMessage { get; set; }

    public BatchOperation? BatchOperation { get; set; }
}
