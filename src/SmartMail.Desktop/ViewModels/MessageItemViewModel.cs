/*
 * Wraps one MailMessage for a row in the message list, turning its sender, subject, dates, body
 * and AI results (classification, summary, drafts) into display strings and flags. Apart from
 * IsSelected, every property is computed from Message on each read, so nothing here is cached.
 * When the message changes, its owner must call RefreshReadState or RefreshAiProperties so bound
 * views read the affected properties again. Missing values fall back to Dutch placeholder text or
 * an empty string.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartMail.Domain.Entities;
using SmartMail.Domain;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// Weergave-model voor één e-mailbericht in de berichtenlijst.
/// </summary>
public partial class MessageItemViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public IsSelected property from this field that raises change
    /// notifications; it is the only state held here besides Message.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public MailMessage Message { get; }

    public MessageItemViewModel(MailMessage message)
    {
        Message = message;
    }

    /// <summary>
    /// A non-empty display name wins; otherwise the address is shown. Only a null address gets the
    /// placeholder, so an empty address shows as an empty string.
    /// </summary>
    public string SenderDisplay =>
        string.IsNullOrEmpty(Message.SenderDisplayName)
            ? Message.SenderAddress ?? "(onbekend)"
            : Message.SenderDisplayName!;

    public string SubjectDisplay =>
        string.IsNullOrEmpty(Message.Subject)
            ? "(geen onderwerp)"
            : Message.Subject!;

    public string DateDisplay
    {
        get
        {
            // The sent date is preferred over the received date; with neither, the date column
            // stays blank.
            var dt = Message.DateSent ?? Message.DateReceived;
            if (dt is null) return string.Empty;
            var local = dt.Value.ToLocalTime();
            // Messages from today show only the time, such as 14:05, while older ones show
            // day-month-year.
            return local.Date == System.DateTime.Today
                ? local.ToString("HH:mm")
                : local.ToString("dd-MM-yyyy");
        }
    }

    public string PreviewText
    {
        get
        {
            // Line breaks become spaces so the preview fits on one line. "\r\n" is replaced before
            // "\n" so a Windows line break becomes one space, not two.
            var plain = (Message.BodyText ?? string.Empty)
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Trim();
            // A 120-character body shows its first 80 characters plus "…", while an 80-character
            // body is shown unchanged.
            return plain.Length > 80 ? plain[..80] + "…" : plain;
        }
    }

    public bool IsUnread => !Message.IsRead;

    /// <summary>Call after IsRead of Message changed, so the row shows it.</summary>
    public void RefreshReadState() => OnPropertyChanged(nameof(IsUnread));
    public bool HasAttachments => Message.HasAttachments;

    // ── AI-eigenschappen ─────────────────────────────────────────────────

    public bool HasClassification => Message.Classification is not null;

    public string ClassificationLabel => Message.Classification is not null
        ? LocalizeCategory(Message.Classification.PrimaryClassification)
        : string.Empty;

    /// <summary>
    /// Unclassified messages report 0.0, the same as a classification with zero confidence.
    /// </summary>
    public double ConfidenceScore => Message.Classification?.ConfidenceScore ?? 0.0;

    /// <summary>
    /// With no classification the comparison yields false, so unclassified messages are never
    /// flagged.
    /// </summary>
    public bool IsHighPriority => Message.Classification?.Priority == Priority.High;
    public bool NeedsReply  => Message.Classification?.NeedsReply == SmartMail.Domain.NeedsReply.Yes;
    public bool IsPromptInjectionRisk => Message.Classification?.IsPromptInjectionRisk == true;

    public bool   HasSummary  => Message.Summary is not null;
    public string? SummaryText => Message.Summary?.SummaryText;

    /// <summary>
    /// Only ready drafts that are not deleted count.
    /// </summary>
    public bool HasDraft =>
        Message.Drafts.Any(d => d.Status == DraftStatus.Ready && !d.IsDeleted);

    // ── Hulpfunctie ──────────────────────────────────────────────────────

    private static string LocalizeCategory(ClassificationCategory cat) => cat switch
    {
        ClassificationCategory.Spam               => "Spam",
        ClassificationCategory.Suspicious         => "Verdacht",
        ClassificationCategory.Newsletter         => "Nieuwsbrief",
        ClassificationCategory.AutomaticNotification => "Automatisch",
        ClassificationCategory.Invoice            => "Factuur",
        ClassificationCategory.Administrative     => "Administratief",
        ClassificationCategory.CustomerQuery      => "Klantvraag",
        ClassificationCategory.TechnicalSupport   => "Technische ondersteuning",
        ClassificationCategory.SalesOpportunity   => "Verkoopkans",
        ClassificationCategory.Complaint          => "Klacht",
        ClassificationCategory.Personal           => "Persoonlijk",
        ClassificationCategory.Internal           => "Intern",
        ClassificationCategory.NoReplyNeeded      => "Geen reactie nodig",
        ClassificationCategory.PromptInjectionRisk => "Beveiligingsrisico",
        _                                         => string.Empty
    };

    /// <summary>
    /// The AI-derived properties are read-only and computed, so the view cannot see new
    /// classification, summary or draft results until these notifications are raised.
    /// </summary>
    public void RefreshAiProperties()
    {
        OnPropertyChanged(nameof(HasClassification));
        OnPropertyChanged(nameof(ClassificationLabel));
        OnPropertyChanged(nameof(ConfidenceScore));
        OnPropertyChanged(nameof(IsHighPriority));
        OnPropertyChanged(nameof(NeedsReply));
        OnPropertyChanged(nameof(IsPromptInjectionRisk));
        OnPropertyChanged(nameof(HasSummary));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(HasDraft));
    }
}
