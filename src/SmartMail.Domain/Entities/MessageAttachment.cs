namespace SmartMail.Domain.Entities;

/// <summary>
/// LocalPath points at the saved content on disk; AnalysisResult holds the AI verdict as JSON.
/// </summary>
public class MessageAttachment
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/octet-stream";
    public long FileSize { get; set; }
    public string? ContentId { get; set; }
    public bool IsInline { get; set; }
    public string? LocalPath { get; set; }
    public string? AnalysisResult { get; set; }
    public DateTime? AnalyzedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public MailMessage? Message { get; set; }
}
