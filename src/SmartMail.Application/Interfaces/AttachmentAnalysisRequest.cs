namespace SmartMail.Application.Interfaces;

/// <summary>
/// Record equality compares the Content array by reference, not by its bytes.
/// </summary>
public record AttachmentAnalysisRequest(
    string FileName,
    string ContentType,
    byte[] Content
);

/// <summary>
/// RiskReason is null when the model found nothing risky.
/// </summary>
public record AttachmentAnalysisResult(
    string Summary,
    bool IsRisky,
    string? RiskReason);
