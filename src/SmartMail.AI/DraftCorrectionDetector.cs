using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SmartMail.Application.Interfaces;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Persistence;

namespace SmartMail.AI;

/// <summary>
/// Compares what the user sent with the AI draft it started from and records each kind of change
/// as a DraftCorrection: another greeting or closing, a text made shorter or longer, sentences
/// taken out or put in. These rows are what the style profile learns from.
/// </summary>
public sealed class DraftCorrectionDetector(MailDbContext db, ILogger<DraftCorrectionDetector> logger) : IDraftCorrectionDetector
{
    public async Task DetectAndRecordAsync(int draftId, string sentBodyText, int accountId, CancellationToken ct = default)
    {
        var draft = await db.Drafts.FindAsync([draftId], ct);
        if (draft is null) return;

        var corrections = Compare(draft.BodyText, sentBodyText)
            .Select(c => new DraftCorrection
            {
                DraftId = draftId, AccountId = accountId,
                ChangeType = c.Type, OriginalText = c.Original, CorrectedText = c.Corrected
            }).ToList();
        if (corrections.Count == 0) return;

        db.DraftCorrections.AddRange(corrections);
        await db.SaveChangesAsync(ct);
        logger.LogInformation("{Count} correcties vastgelegd voor concept {DraftId}", corrections.Count, draftId);
    }

    private static IEnumerable<(StyleProfileChangeType Type, string? Original, string? Corrected)> Compare(string draft, string sent)
    {
        var draftLines = Lines(draft);
        var sentLines = Lines(sent);
        if (draftLines.SequenceEqual(sentLines)) yield break;

        if (draftLines.Count > 0 && sentLines.Count > 0)
        {
            if (draftLines[0] != sentLines[0])
                yield return (StyleProfileChangeType.Greeting, draftLines[0], sentLines[0]);
            if (draftLines.Count > 1 && sentLines.Count > 1 && ClosingOf(draftLines) != ClosingOf(sentLines))
                yield return (StyleProfileChangeType.Closing, ClosingOf(draftLines), ClosingOf(sentLines));
        }

        // More than a fifth shorter or longer counts as a change of length.
        var draftWords = Words(draft);
        var sentWords = Words(sent);
        if (sentWords < draftWords * 0.8)
            yield return (StyleProfileChangeType.Shortened, $"{draftWords} woorden", $"{sentWords} woorden");
        else if (sentWords > draftWords * 1.2)
            yield return (StyleProfileChangeType.Expanded, $"{draftWords} woorden", $"{sentWords} woorden");

        var draftSentences = Sentences(draft);
        var sentSentences = Sentences(sent);
        var deleted = draftSentences.Except(sentSentences).ToList();
        var added = sentSentences.Except(draftSentences).ToList();
        if (deleted.Count > 0)
            yield return (StyleProfileChangeType.Deleted, string.Join("\n", deleted), null);
        if (added.Count > 0)
            yield return (StyleProfileChangeType.Added, null, string.Join("\n", added));
    }

    private static List<string> Lines(string text)
        => text.Replace("\r", string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>The line before the name that ends the mail, or the last line of a short mail.</summary>
    private static string ClosingOf(List<string> lines) => lines.Count > 2 ? lines[^2] : lines[^1];

    private static int Words(string text) => Regex.Matches(text, @"\w+").Count;

    private static List<string> Sentences(string text)
        => Regex.Split(text.Replace("\r", string.Empty), @"(?<=[.!?])\s+|\n+")
            .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
}
