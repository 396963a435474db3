/*
 * Categories a classification can assign, from spam and suspicious mail through business topics to
 * Unknown and PromptInjectionRisk.
 */
namespace SmartMail.Domain;

public enum ClassificationCategory
{
    Spam,
    Suspicious,
    Newsletter,
    AutomaticNotification,
    Invoice,
    Administrative,
    CustomerQuery,
    TechnicalSupport,
    SalesOpportunity,
    Complaint,
    Personal,
    Internal,
    NoReplyNeeded,
    Unknown,
    PromptInjectionRisk
}
