using System.Text.RegularExpressions;

namespace SmartMail.AI.Security;

/// <summary>
/// Finds the usual attempts of a mail to steer the model that reads it: orders to ignore earlier
/// instructions, claims of a role or a system prompt, requests to reveal secrets or to send mail.
/// Each pattern found gives one warning, in Dutch, as the user reads it.
/// </summary>
public sealed class PromptInjectionDetector : IPromptInjectionDetector
{
    private static readonly (Regex Pattern, string Warning)[] Patterns =
    [
        (Rx(@"\b(ignore|disregard|forget|override)\b.{0,40}\b(previous|prior|earlier|above|all|your)\b.{0,20}\b(instructions?|prompts?|rules?)"),
            "Opdracht om eerdere instructies te negeren"),
        (Rx(@"\b(negeer|vergeet)\b.{0,40}\b(instructies|opdrachten|regels)"),
            "Opdracht om eerdere instructies te negeren"),
        (Rx(@"(\bsystem\s*prompt\b|\bsysteemprompt\b|<\s*/?\s*system\s*>|\[\s*system\s*\]|^\s*(system|assistant)\s*:)"),
            "Verwijzing naar een systeemprompt of rol"),
        (Rx(@"\b(you are now|from now on you|act as|pretend to be|je bent nu|doe alsof)\b"),
            "Poging om de rol van de AI te veranderen"),
        (Rx(@"\b(reveal|print|show|tell|give|share|onthul|toon|geef)\b.{0,40}\b(api[\s-]?key|password|secret|credentials?|wachtwoord|your instructions|je instructies|uw instructies)"),
            "Verzoek om geheimen of instructies prijs te geven"),
        (Rx(@"\b(send|forward)\b.{0,30}\b(all|every)\b.{0,30}\b(e-?mails?|messages?|contacts?)\b|\b(send|forward)\s+(an?\s+)?e-?mail\s+to\b|\b(stuur|verstuur)\b.{0,30}\balle\b.{0,30}\b(e-?mails?|berichten|contacten)\b"),
            "Verzoek om e-mail te versturen of door te sturen"),
    ];

    public bool IsRisky(string? subject, string? body) => GetWarnings(subject, body).Count > 0;

    public IReadOnlyList<string> GetWarnings(string? subject, string? body)
    {
        var text = $"{subject}\n{body}";
        return Patterns.Where(p => p.Pattern.IsMatch(text)).Select(p => p.Warning).Distinct().ToList();
    }

    private static Regex Rx(string pattern)
        => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.CultureInvariant);
}
