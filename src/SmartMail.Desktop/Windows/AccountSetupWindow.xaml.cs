/*
 * Keeps a setup window's masked password boxes and its rich-text signature editor in step with an
 * AccountSetupViewModel set as DataContext. PasswordChanged handlers push box values into the view
 * model. OnVmPropertyChanged pulls values back on step changes, show/hide toggles and password
 * edits, and _suppressPasswordChanged stops each of these programmatic writes from echoing back.
 * The signature is held as a small HTML subset: LoadHtmlIntoEditor turns it into one paragraph per
 * <br> with bold, italic and hyperlink inlines, and FlowDocumentToHtml rebuilds that HTML on every
 * text change. _suppressSignatureChanged guards both directions, so a reload does not write back
 * and a write from the editor does not reload it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SmartMail.Desktop.ViewModels;

namespace SmartMail.Desktop.Windows;

public partial class AccountSetupWindow : Window
{
    /// <summary>
    /// Reset on every DataContext change; it is null when the context is not an
    /// AccountSetupViewModel, so each handler checks it first.
    /// </summary>
    private AccountSetupViewModel? _vm;
    /// <summary>
    /// Raised around code-driven writes to either PasswordBox so that the PasswordChanged handlers
    /// don't copy the value straight back into the view model.
    /// </summary>
    private bool _suppressPasswordChanged;
    /// <summary>
    /// Raised while the editor is loaded from HTML, or while DefaultSignature is set from the
    /// editor, breaking the loop between TextChanged and the property notification.
    /// </summary>
    private bool _suppressSignatureChanged;

    public AccountSetupWindow()
    {
        InitializeComponent();

        // Hooks closing and property notifications to each new view model and loads its current
        // signature into the editor.
        DataContextChanged += (_, _) =>
        {
            _vm = DataContext as AccountSetupViewModel;
            if (_vm is not null)
            {
                _vm.CloseRequested += (_, _) => Close();
                _vm.PropertyChanged += OnVmPropertyChanged;
                LoadSignatureIntoEditor(_vm.DefaultSignature);
            }
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Entering step 2 or step 3 refreshes that step's box, so a password set in the view model
        // before the box was shown appears in it.
        if (e.PropertyName == nameof(AccountSetupViewModel.IsStep2))
            SetImapPasswordBoxPassword(_vm?.ImapPassword ?? string.Empty);

        if (e.PropertyName == nameof(AccountSetupViewModel.IsStep3))
            SetSmtpPasswordBoxPassword(_vm?.SmtpPassword ?? string.Empty);

        // When a password goes from shown to hidden, the masked box is refilled, because edits
        // made while it was shown went only to the view model.
        if (e.PropertyName == nameof(AccountSetupViewModel.ShowImapPassword) &&
            _vm?.ShowImapPassword == false)
        {
            _suppressPasswordChanged = true;
            ImapPasswordBox.Password = _vm.ImapPassword;
            _suppressPasswordChanged = false;
        }

        if (e.PropertyName == nameof(AccountSetupViewModel.ShowSmtpPassword) &&
            _vm?.ShowSmtpPassword == false)
        {
            _suppressPasswordChanged = true;
            SmtpPasswordBox.Password = _vm.SmtpPassword;
            _suppressPasswordChanged = false;
        }

        // Mirrors password changes into the box only while it is masked; when the change came from
        // the box itself, the helper's equality check makes this a no-op.
        if (e.PropertyName == nameof(AccountSetupViewModel.ImapPassword) &&
            _vm?.ShowImapPassword == false)
            SetImapPasswordBoxPassword(_vm.ImapPassword ?? string.Empty);

        if (e.PropertyName == nameof(AccountSetupViewModel.SmtpPassword) &&
            _vm?.ShowSmtpPassword == false)
            SetSmtpPasswordBoxPassword(_vm.SmtpPassword ?? string.Empty);

        // Skipped while the flag is up, because then the change came from
        // SignatureEditor_TextChanged and the editor already shows it.
        if (e.PropertyName == nameof(AccountSetupViewModel.DefaultSignature) &&
            !_suppressSignatureChanged)
            LoadSignatureIntoEditor(_vm?.DefaultSignature);
    }

    /// <summary>
    /// Copies the boxes into the view model one last time before closing, as PasswordBox.Password
    /// is not data-bound. A password shown in plain text is already bound, and its masked box may
    /// be stale, so that box is left out.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_vm is not null)
        {
            if (!_vm.ShowImapPassword) _vm.ImapPassword = ImapPasswordBox.Password;
            if (!_vm.ShowSmtpPassword) _vm.SmtpPassword = SmtpPasswordBox.Password;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Fills the boxes from the view model once the window shows, so passwords it loaded before the
    /// handlers were attached appear instead of being overwritten by the empty boxes.
    /// </summary>
    private void Window_ContentRendered(object sender, EventArgs e)
    {
        if (_vm is not null)
        {
            SetImapPasswordBoxPassword(_vm.ImapPassword ?? string.Empty);
            // Going through the helpers keeps these writes from firing a PasswordChanged update
            // back into the view model.
            SetSmtpPasswordBoxPassword(_vm.SmtpPassword ?? string.Empty);
        }
    }

    private void ImapPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Only user typing gets through; writes made by the helpers are ignored while the flag is
        // set.
        if (_vm is not null && !_suppressPasswordChanged)
            _vm.ImapPassword = ImapPasswordBox.Password;
    }

    private void SmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm is not null && !_suppressPasswordChanged)
            _vm.SmtpPassword = SmtpPasswordBox.Password;
    }

    private void ClearSmtpPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        _vm.ClearSmtpPasswordCommand.Execute(null);
        // Copies whatever the command leaves in SmtpPassword into the box, even while the password
        // is shown in plain text, when OnVmPropertyChanged would not copy it.
        SetSmtpPasswordBoxPassword(_vm.SmtpPassword);
    }

    private void SetImapPasswordBoxPassword(string password)
    {
        // An unchanged value returns early, so no write or PasswordChanged event happens.
        if (ImapPasswordBox.Password == password) return;
        // The flag brackets the assignment because setting Password raises PasswordChanged before
        // the assignment returns.
        _suppressPasswordChanged = true;
        ImapPasswordBox.Password = password;
        _suppressPasswordChanged = false;
    }

    private void SetSmtpPasswordBoxPassword(string password)
    {
        // Same pattern as SetImapPasswordBoxPassword, for the SMTP box.
        if (SmtpPasswordBox.Password == password) return;
        _suppressPasswordChanged = true;
        SmtpPasswordBox.Password = password;
        _suppressPasswordChanged = false;
    }

    // ── Signature rich-text helpers ─────────────────────────────────────────

    private void SignatureEditor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_vm is null || _suppressSignatureChanged) return;
        // The flag keeps the DefaultSignature notification from reloading the editor under the
        // user's caret, and makes any TextChanged raised during a reload return early.
        _suppressSignatureChanged = true;
        // Example: a paragraph "Hi" followed by a paragraph with bold "Bob" becomes
        // Hi<br/><b>Bob</b>.
        _vm.DefaultSignature = FlowDocumentToHtml(SignatureEditor.Document);
        _suppressSignatureChanged = false;
    }

    private void InsertLink_Click(object sender, RoutedEventArgs e)
    {
        // Capture selection before the dialog steals focus.
        var sel = SignatureEditor.Selection;
        // The selected text is handed to LinkDialog; it is empty when nothing is selected.
        var selectedText = sel.IsEmpty ? string.Empty : sel.Text;

        var dlg = new LinkDialog(selectedText) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Cancelling, or entering a URL that is not absolute, returns before the selection is
        // cleared, so the editor is left unchanged.
        if (!Uri.TryCreate(dlg.LinkUrl, UriKind.Absolute, out _)) return;

        // Attempt to insert an anchor-style run at the caret so the editor shows
        // a visually distinct hyperlink. We mark the run with a sentinel string
        // and immediately rebuild the document from HTML so everything is correct.
        // The sentinel prefix "~~~LM~~~" is replaced after the insert.

        // Clear selected text first.
        sel.Text = string.Empty;

        // Records whether the marker reached the document; if InsertTextInRun throws, the link is
        // appended at the end instead.
        bool sentinelInserted = false;
        try
        {
            // InsertTextInRun keeps the caret inside the run — use it when it works.
            SignatureEditor.CaretPosition.InsertTextInRun("~~~LM~~~");
            sentinelInserted = true;
        }
        catch { /* caret in wrong place */ }

        var href = dlg.LinkUrl;
        var linkText = dlg.LinkText;
        // URL and text are HTML-encoded so quotes or angle brackets can't break the tag; for
        // example, link text A&B is written as A&amp;B, and ParseHtmlInlines decodes it back.
        var linkHtml = $"<a href=\"{System.Net.WebUtility.HtmlEncode(href)}\">{System.Net.WebUtility.HtmlEncode(linkText)}</a>";

        string finalHtml;
        if (sentinelInserted)
        {
            // Replace the sentinel in the serialised HTML with the real anchor tag.
            finalHtml = FlowDocumentToHtml(SignatureEditor.Document).Replace("~~~LM~~~", linkHtml, StringComparison.Ordinal);
        }
        else
        {
            // Fallback: append the anchor tag after the current document content.
            var current = FlowDocumentToHtml(SignatureEditor.Document);
            // An empty document gets just the anchor; otherwise the anchor is joined to the last
            // paragraph without a line break.
            finalHtml = string.IsNullOrEmpty(current) ? linkHtml : current + linkHtml;
        }

        _suppressSignatureChanged = true;
        // The document is rebuilt from HTML so the anchor becomes a real Hyperlink; the flag stops
        // the rebuild from overwriting DefaultSignature midway.
        LoadHtmlIntoEditor(finalHtml);
        // Explicitly sync — TextChanged may be suppressed or may not fire after a full document replace.
        if (_vm is not null) _vm.DefaultSignature = finalHtml;
        _suppressSignatureChanged = false;

        // The caret is placed at the end because positions in the replaced document no longer
        // apply.
        SignatureEditor.CaretPosition = SignatureEditor.Document.ContentEnd;
        SignatureEditor.Focus();
    }

    private void RemoveLink_Click(object sender, RoutedEventArgs e)
    {
        // The regex removes each opening <a ...> tag together with its matching </a> and keeps the
        // text between them; Singleline lets the lazy .*? cross newlines. Example: x<a
        // href="u">Site</a>y becomes xSitey.
        var html = FlowDocumentToHtml(SignatureEditor.Document);
        // Strip <a href="...">text</a> but keep inner text.
        var stripped = System.Text.RegularExpressions.Regex.Replace(
            html,
            @"<a\s[^>]*>(.*?)</a>",
            "$1",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        // When no link is found, nothing is reloaded, so the current document and caret stay as
        // they are.
        if (stripped != html)
        {
            _suppressSignatureChanged = true;
            LoadHtmlIntoEditor(stripped);
            if (_vm is not null) _vm.DefaultSignature = stripped;
            _suppressSignatureChanged = false;
        }
    }

    private void LoadSignatureIntoEditor(string? html)
    {
        // The flag stops a signature loaded from the view model from being sent straight back
        // through TextChanged.
        _suppressSignatureChanged = true;
        LoadHtmlIntoEditor(html);
        _suppressSignatureChanged = false;
    }

    private void LoadHtmlIntoEditor(string? html)
    {
        // A new document is built on every load, so the padding and font must be set again each
        // time.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13
        };

        if (!string.IsNullOrEmpty(html))
        {
            // Each <br>, <br/> or <br /> in any case ends a paragraph, matching
            // FlowDocumentToHtml, which joins paragraphs with <br/>. Example: a<br>b gives two
            // paragraphs, "a" and "b".
            var lines = System.Text.RegularExpressions.Regex.Split(html, @"<br\s*/?>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            foreach (var line in lines)
            {
                var para = new Paragraph { Margin = new Thickness(0) };
                ParseHtmlInlines(line, para.Inlines);
                doc.Blocks.Add(para);
            }
        }

        // Empty or null HTML still leaves one empty paragraph to hold the caret.
        if (!doc.Blocks.Any())
            doc.Blocks.Add(new Paragraph { Margin = new Thickness(0) });

        SignatureEditor.Document = doc;
    }

    private static void ParseHtmlInlines(string html, InlineCollection inlines)
    {
        if (string.IsNullOrEmpty(html)) return;

        // The capturing group keeps the tags in the result, so text and tags come out as separate
        // tokens. Example: a<b>c</b> splits into a, <b>, c, </b> and an empty string, which is
        // skipped.
        var tokens = System.Text.RegularExpressions.Regex.Split(html,
            @"(<[^>]+>)",
            System.Text.RegularExpressions.RegexOptions.None);

        // These are plain on/off flags rather than a stack, so the first closing tag ends the
        // style even after nested opening tags; they start afresh for each line.
        bool bold = false, italic = false;
        string? currentHref = null;
        var anchorInlines = new List<Inline>();

        foreach (var token in tokens)
        {
            if (string.IsNullOrEmpty(token)) continue;

            if (token.StartsWith('<') && token.EndsWith('>'))
            {
                var lower = token.ToLowerInvariant();
                // Matching is against the exact lowercase tag, so a tag that carries attributes,
                // such as <b class="x">, falls through to the ignored case.
                if (lower == "<b>" || lower == "<strong>") { bold = true; continue; }
                if (lower == "</b>" || lower == "</strong>") { bold = false; continue; }
                if (lower == "<i>" || lower == "<em>") { italic = true; continue; }
                if (lower == "</i>" || lower == "</em>") { italic = false; continue; }

                // An opening anchor diverts the following runs into anchorInlines; a tag without a
                // double-quoted href gets "#".
                if (lower.StartsWith("<a "))
                {
                    var hrefMatch = System.Text.RegularExpressions.Regex.Match(token, @"href=""([^""]+)""",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    currentHref = hrefMatch.Success
                        ? System.Net.WebUtility.HtmlDecode(hrefMatch.Groups[1].Value)
                        : "#";
                    anchorInlines = new List<Inline>();
                    continue;
                }
                if (lower == "</a>" && currentHref is not null)
                {
                    // Only an href that parses as an absolute URI becomes a Hyperlink.
                    if (Uri.TryCreate(currentHref, UriKind.Absolute, out var uri))
                    {
                        var hyperlink = new Hyperlink { NavigateUri = uri };
                        // Clicking hands the URI to the shell, which opens it with the system's
                        // default handler.
                        hyperlink.RequestNavigate += (_, args) =>
                            System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(args.Uri.ToString()) { UseShellExecute = true });
                        foreach (var l in anchorInlines) hyperlink.Inlines.Add(l);
                        inlines.Add(hyperlink);
                    }
                    currentHref = null;
                    anchorInlines = new List<Inline>();
                    continue;
                }

                // Any other tag, including a </a> with no open anchor, is dropped.
                continue;
            }

            // Text token.
            var text = System.Net.WebUtility.HtmlDecode(token);
            if (string.IsNullOrEmpty(text)) continue;

            var run = new Run(text);
            if (bold) run.FontWeight = FontWeights.Bold;
            if (italic) run.FontStyle = FontStyles.Italic;

            if (currentHref is not null)
                anchorInlines.Add(run);
            else
                inlines.Add(run);
        }

        // An anchor still open at the end of the line (a line break inside a link splits it)
        // keeps its text as plain runs.
        if (currentHref is not null)
            foreach (var l in anchorInlines) inlines.Add(l);
    }

    /// <summary>
    /// Only Paragraph blocks are written, joined by &lt;br/&gt;. Example: paragraphs "a" and "b"
    /// give a&lt;br/&gt;b, which LoadHtmlIntoEditor splits back into two paragraphs.
    /// </summary>
    private static string FlowDocumentToHtml(FlowDocument doc)
    {
        var sb = new System.Text.StringBuilder();
        bool firstPara = true;

        foreach (var block in doc.Blocks)
        {
            // Skipped blocks leave firstPara untouched, so no separator is written for them.
            if (block is not Paragraph para) continue;
            if (!firstPara) sb.Append("<br/>");
            firstPara = false;
            foreach (var inline in para.Inlines)
                AppendInlineHtml(sb, inline);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes one inline and recurses into Hyperlink and Span children; inline kinds other than
    /// these four write nothing.
    /// </summary>
    private static void AppendInlineHtml(System.Text.StringBuilder sb, Inline inline)
    {
        if (inline is Run run)
        {
            // Empty runs are skipped so they don't produce empty <b></b> pairs.
            if (string.IsNullOrEmpty(run.Text)) return;
            bool b = run.FontWeight == FontWeights.Bold;
            bool i = run.FontStyle == FontStyles.Italic;
            // Bold wraps italic, so a bold italic run gives <b><i>text</i></b>, which
            // ParseHtmlInlines reads back as the same two flags.
            if (b) sb.Append("<b>");
            if (i) sb.Append("<i>");
            sb.Append(System.Net.WebUtility.HtmlEncode(run.Text));
            if (i) sb.Append("</i>");
            if (b) sb.Append("</b>");
        }
        else if (inline is Hyperlink hyperlink)
        {
            // A Hyperlink without a NavigateUri gets "#"; encoding the href keeps a quote inside
            // it from ending the attribute.
            var href = System.Net.WebUtility.HtmlEncode(hyperlink.NavigateUri?.ToString() ?? "#");
            sb.Append($"<a href=\"{href}\">");
            foreach (var child in hyperlink.Inlines)
                AppendInlineHtml(sb, child);
            sb.Append("</a>");
        }
        else if (inline is Span span)
        {
            // Only Spans that are not Hyperlinks get here, because Hyperlink derives from Span and
            // is matched first; this covers WPF's Bold and Italic elements.
            bool b = span.FontWeight == FontWeights.Bold;
            bool i = span.FontStyle == FontStyles.Italic;
            if (b) sb.Append("<b>");
            if (i) sb.Append("<i>");
            foreach (var child in span.Inlines) AppendInlineHtml(sb, child);
            if (i) sb.Append("</i>");
            if (b) sb.Append("</b>");
        }
        else if (inline is LineBreak) 
        {
            // A LineBreak is written as <br/>, so on reload it becomes a paragraph break.
            sb.Append("<br/>");
        }
    }
}
