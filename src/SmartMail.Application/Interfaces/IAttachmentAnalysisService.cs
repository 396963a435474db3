// src/SmartMail.Application/Interfaces/IAttachmentAnalysisService.cs
namespace SmartMail.Application.Interfaces;

public interface IAttachmentAnalysisService
{
    /// <summary>
    /// Arguments come as content type then file name, the reverse of AnalyzeAsync's order.
    /// </summary>
    bool CanAnalyze(string contentType, string fileName);
    /// <summary>
    /// The whole attachment is passed in memory as a byte array.
    /// </summary>
    Task<AttachmentScanResult> AnalyzeAsync(string fileName, string contentType, byte[] content, CancellationToken ct = default);
}

public record AttachmentScanResult(
    string Summary,
    bool IsRisky,
    string? RiskReason);
