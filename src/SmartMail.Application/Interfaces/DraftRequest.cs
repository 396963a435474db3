/*
 * Records pair a draft request with its result; ThreadContext and AdditionalInstruction are
 * optional and default to null.
 */
namespace SmartMail.Application.Interfaces;

public record DraftRequest(
    string Subject,
    string SenderAddress,
    string BodyText,
    DateTime? DateSent,
    string StyleProfile,
    string AccountDisplayName,
    string AccountEmail,
    string Signature,
    IReadOnlyList<string>? ThreadContext = null,
    string? AdditionalInstruction = null
);

/// <summary>
/// UsedStyleRules is non-nullable, unlike Notes.
/// </summary>
public record DraftResult(
    string Subject,
    string BodyText,
    string BodyHtml,
    double ConfidenceScore,
    string? Notes,
    IReadOnlyList<string> UsedStyleRules
);
