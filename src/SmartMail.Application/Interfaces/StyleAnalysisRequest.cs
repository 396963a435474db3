/*
 * Sent message texts and a language go in; keyed profile files come out.
 */
namespace SmartMail.Application.Interfaces;

public record StyleAnalysisRequest(
    IReadOnlyList<string> SentMessageTexts,
    string Language
);

public record StyleAnalysisResult(
    IDictionary<string, string> ProfileFiles
);
