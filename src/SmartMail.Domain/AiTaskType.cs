/*
 * Names the kinds of work an AI job can perform.
 */
namespace SmartMail.Domain;

public enum AiTaskType
{
    Classify,
    Summarize,
    CreateDraft,
    AnalyzeStyle,
    AnalyzeAttachment
}
