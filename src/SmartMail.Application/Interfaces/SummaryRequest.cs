/*
 * Subject, body and optional thread messages go in; summary text and its type come out.
 */
namespace SmartMail.Application.Interfaces;

public record SummaryRequest(
    string Subject,
    string BodyText,
    IReadOnlyList<string>? ThreadMessages = null
);

public record SummaryResult(
    string SummaryText,
    string SummaryType
);
