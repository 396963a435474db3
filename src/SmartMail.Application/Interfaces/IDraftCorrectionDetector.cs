// src/SmartMail.Application/Interfaces/IDraftCorrectionDetector.cs
namespace SmartMail.Application.Interfaces;

/// <summary>
/// Learning loop: comparison of sent emails with AI drafts.
/// </summary>
public interface IDraftCorrectionDetector
{
    /// <summary>
    /// Compares the sent body with the stored AI draft identified by draftId and records the user's
    /// corrections for the account.
    /// </summary>
    Task DetectAndRecordAsync(int draftId, string sentBodyText, int accountId, CancellationToken ct = default);
}
