/*
 * Declares checks on a mail's optional subject and body: a risk flag and warning strings.
 */
namespace SmartMail.AI.Security;

public interface IPromptInjectionDetector
{
    bool IsRisky(string? subject, string? body);
    IReadOnlyList<string> GetWarnings(string? subject, string? body);
}
