/*
 * Modal dialog that asks for a link address and optional display text. Insert validates the URL,
 * stores the results in LinkUrl and LinkText, and closes with DialogResult true, while Cancel
 * closes with false. Callers should read both properties only after a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SmartMail.Desktop.Windows;

public partial class LinkDialog : Window
{
    public string LinkUrl  { get; private set; } = string.Empty;
    public string LinkText { get; private set; } = string.Empty;

    public LinkDialog(string prefilledText = "")
    {
        InitializeComponent();
        LinkTextBox.Text = prefilledText;

        // Focus the URL box, or the link text box when text was prefilled
        Loaded += (_, _) =>
        {
            if (string.IsNullOrEmpty(prefilledText))
                UrlBox.Focus();
            else
                LinkTextBox.Focus();
        };
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        string url = UrlBox.Text.Trim();
        if (string.IsNullOrEmpty(url))
        {
            UrlBox.Focus();
            return;
        }

        // Auto-prepend https:// when missing scheme
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        // Text that still isn't an absolute URI keeps the dialog open.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            System.Windows.MessageBox.Show(
                "Voer een geldige URL in (bijv. https://voorbeeld.nl).",
                "Ongeldige URL",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            UrlBox.Focus();
            return;
        }

        LinkUrl  = url;
        // Blank link text falls back to the URL, so LinkText is never empty after a successful
        // insert.
        LinkText = string.IsNullOrWhiteSpace(LinkTextBox.Text) ? url : LinkTextBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
