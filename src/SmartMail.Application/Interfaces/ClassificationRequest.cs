/*
 * Carries an email's fields into classification and carries back categories, confidence, priority,
 * reply need, reasoning and security flags as positional records.
 */
using System;
using System.Collections.Generic;
using SmartMail.Domain;

namespace SmartMail.Application.Interfaces
{
    public record ClassificationRequest(
        string Subject,
        string SenderAddress,
        string SenderDisplayName,
        string BodyText,
        DateTime? DateSent,
        IReadOnlyList<string> Recipients
    );
    /// <summary>
    /// The secondary category is nullable, so a result can carry only a primary category.
    /// </summary>
    public record ClassificationResult(
        ClassificationCategory PrimaryClassification,
        ClassificationCategory? SecondaryClassification, 
        double ConfidenceScore, 
        Priority Priority, 
        NeedsReply NeedsReply, 
        string Reasoning,
        IReadOnlyList<string> SecurityWarnings,
        bool IsPromptInjectionRisk
    );
}
