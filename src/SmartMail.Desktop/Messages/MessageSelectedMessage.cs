/*
 * Declares small positional records whose values are fixed at construction; several carry only an
 * id and some carry nothing, so two instances of one empty record always compare equal.
 */
using SmartMail.Domain;
using SmartMail.Domain.Entities;

namespace SmartMail.Desktop.Messages;

/// <summary>
/// FolderType is null when the caller omits it.
/// </summary>
public record MessageSelectedMessage(MailMessage Message, FolderType? FolderType = null);

public record AccountsChangedMessage;

/// <summary>
/// With all defaults, no message is referenced and both flags are false.
/// </summary>
public record RequestComposeMessage(MailMessage? InReplyTo = null, bool ReplyAll = false, bool Forward = false);
public record RequestAddAccountMessage;
public record RequestEditAccountMessage(int AccountId);

public record SyncCompletedMessage(int AccountId);

public record StatusTextChangedMessage(string Text);

public record OpenMessageByIdMessage(int MessageId);

public record BulkActionCompletedMessage;
public record OpenSettingsRequestedMessage;
public record MarkFolderAllReadMessage(MailFolder Folder);
public record FolderUnreadChangedMessage(int FolderId, int Delta);
public record RequestMoveToFolderMessage(MailMessage Message);

/// <summary>The AI job worker finished a job for this message.</summary>
public record AiJobFinishedMessage(int MessageId);
