// src/SmartMail.Application/Interfaces/ISmtpService.cs
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Interfaces;

/// <summary>
/// SMTP service for sending mail with user-explicit confirmation.
/// Auto-send is NOT allowed - every send requires user action.
/// </summary>
public interface ISmtpService
{
    /// <summary>
    /// Call only from an explicit user action such as pressing Send, because sending automatically
    /// is not allowed.
    /// </summary>
    Task SendAsync(SendMessageRequest request, CancellationToken ct = default);
    Task<bool> TestConnectionAsync(MailAccount account, CancellationToken ct = default);
}

/// <summary>
/// Everything one send needs; the signature is appended to the HTML body only.
/// </summary>
public record SendMessageRequest(
    MailAccount Account,
    string? FromDisplayName,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc,
    string Subject,
    string? BodyText,
    string? BodyHtml,
    string? Signature = null,
    int? InReplyToMessageId = null,
    IReadOnlyList<string>? AttachmentPaths = null);
