/*
 * Lists the states of an AI job; Pending is the default zero value.
 */
namespace SmartMail.Domain;

public enum AiJobStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}
