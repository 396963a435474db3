/*
 * Carries the recipients, subject, bodies and optional reply and attachment data of a message as
 * one immutable record.
 */
namespace SmartMail.Application.Services;

/// <summary>
/// The last two parameters are optional and are null when the caller omits them.
/// </summary>
public record ComposeRequest(
    int AccountId,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc,
    string Subject,
    string BodyText,
    string BodyHtml,
    int? InReplyToMessageId = null,
    IReadOnlyList<string>? AttachmentPaths = null);
