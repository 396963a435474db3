// src/SmartMail.Application/Interfaces/IAiProvider.cs
using SmartMail.Domain;
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Interfaces;

/// <summary>
/// Abstraction over local or remote LLM providers.
/// </summary>
public interface IAiProvider
{
    /// <summary>
    /// ProviderName names the backend, and SupportedModels lists the model names it exposes.
    /// </summary>
    string ProviderName { get; }
    IReadOnlyList<string> SupportedModels { get; }

    /// <summary>
    /// Each operation takes the model name apart from its request, so the same provider can run a
    /// different model on each call.
    /// </summary>
    Task<ClassificationResult> ClassifyAsync(ClassificationRequest request, string model, CancellationToken ct = default);
    Task<SummaryResult> SummarizeAsync(SummaryRequest request, string model, CancellationToken ct = default);
    Task<DraftResult> CreateDraftAsync(DraftRequest request, string model, CancellationToken ct = default);
    Task<StyleAnalysisResult> AnalyzeStyleAsync(StyleAnalysisRequest request, string model, CancellationToken ct = default);
    /// <summary>
    /// All five operations share one shape: a typed request, a model name and an optional
    /// cancellation token, returning a typed result.
    /// </summary>
    Task<AttachmentAnalysisResult> AnalyzeAttachmentAsync(AttachmentAnalysisRequest request, string model, CancellationToken ct = default);
}
