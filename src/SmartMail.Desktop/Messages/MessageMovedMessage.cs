namespace SmartMail.Desktop.Messages;

/// <summary>Broadcast when a message is moved.</summary>
public record MessageMovedMessage(int MessageId);
