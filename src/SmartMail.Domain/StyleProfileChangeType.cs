/*
 * Kinds of edit recorded against a writing style profile, such as tone, length or greeting
 * changes.
 */
namespace SmartMail.Domain;

public enum StyleProfileChangeType
{
    Deleted,
    Added,
    ToneChange,
    Shortened,
    Expanded,
    Greeting,
    Closing,
    WordChoice
}
