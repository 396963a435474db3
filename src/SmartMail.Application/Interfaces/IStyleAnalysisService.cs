// src/SmartMail.Application/Interfaces/IStyleAnalysisService.cs
namespace SmartMail.Application.Interfaces;

/// <summary>
/// Analyzes the user's email style from sent messages
/// and writes formatted reports to the configured knowledge directory.
/// </summary>
public interface IStyleAnalysisService
{
    /// <summary>
    /// Runs the AI-based style analysis for an account
    /// and saves the results as Markdown files.
    /// </summary>
    Task AnalyzeAndSaveProfileAsync(int accountId, CancellationToken ct = default);
}
