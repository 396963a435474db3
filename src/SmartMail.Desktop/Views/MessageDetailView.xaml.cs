using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Core;
using SmartMail.Desktop.Messages;
using SmartMail.Desktop.ViewModels;

namespace SmartMail.Desktop.Views;

public partial class MessageDetailView : UserControl
{
    public MessageDetailView()
    {
        InitializeComponent();
        // Setup runs on Loaded because EnsureCoreWebView2Async needs the control to be in a live
        // window.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// async void: any exception in here that the catch does not swallow would crash the app, so
    /// all of it stays inside the try.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await WebView.EnsureCoreWebView2Async();

            // Security: lock down the WebView2 to read-only rendering only.
            var settings = WebView.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled  = false;
            settings.IsStatusBarEnabled             = false;
            settings.AreDevToolsEnabled             = false;
            settings.IsScriptEnabled                = false;
            settings.IsWebMessageEnabled            = false;
            settings.AreDefaultScriptDialogsEnabled = false;

            // Default background for unstyled emails; a body style injected by
            // InjectBaseStyle covers the rendered scroll area and any gaps.
            WebView.DefaultBackgroundColor  = Color.White;

            // Force prefers-color-scheme: light so dark-mode email clients
            // (Outlook mobile, Gmail dark) render with their light layout.
            WebView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;

            // Block all outbound requests: tracking pixels, external CSS/JS,
            // remote fonts, and any other web resources are silently dropped.
            // data: and about: URIs are allowed through so inline images and
            // our own NavigateToString calls continue to work.
            WebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // The filter sends every request through this handler, including the document loaded
            // with NavigateToString.
            WebView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;

            // Block links and scripts from opening new windows
            WebView.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;

            // The view model is read once, when the view loads; a DataContext set or replaced
            // afterwards is never wired up.
            if (DataContext is MessageDetailViewModel vm)
            {
                vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(vm.HtmlContent))
                        NavigateToContent(vm.HtmlContent);
                    else if (args.PropertyName is nameof(vm.IsReplyPanelOpen) or nameof(vm.ReplyPanelBeside))
                        UpdateReplyPanelLayout(vm);
                };

                // Apply current content if it was set before CoreWebView2 was ready
                if (!string.IsNullOrEmpty(vm.HtmlContent))
                    NavigateToContent(vm.HtmlContent);

                // Sets the layout from the current state, because the handler above only reacts to
                // later changes.
                UpdateReplyPanelLayout(vm);
            }
        }
        catch (Exception ex)
        {
            // WebView2 runtime may not be installed; the status bar says why no message shows.
            WeakReferenceMessenger.Default.Send(new StatusTextChangedMessage($"Berichtweergave niet beschikbaar: {ex.Message}"));
        }
    }

    private void UpdateReplyPanelLayout(MessageDetailViewModel vm)
    {
        // Only one axis is active at a time: the other axis's splitter and reply tracks are set to
        // zero so the hidden splitter takes no space.
        if (vm.IsReplyPanelOpen && !vm.ReplyPanelBeside)
        {
            // Stacked: message takes the remaining space; reply panel is resizable below
            ContentRowDef.Height  = new GridLength(1, GridUnitType.Star);
            SplitterRowDef.Height = new GridLength(5);
            // Restores the saved size; SaveReplyPanelHeightAsync stores it after each drag, so the
            // panel reopens at the size the user left.
            ReplyRowDef.Height    = new GridLength(vm.ReplyPanelHeightPixels);
            ContentColDef.Width   = new GridLength(1, GridUnitType.Star);
            SplitterColDef.Width  = new GridLength(0);
            ReplyColDef.Width     = new GridLength(0);
        }
        else if (vm.IsReplyPanelOpen && vm.ReplyPanelBeside)
        {
            // Side by side: message and reply panel each get part of the width
            ContentRowDef.Height  = new GridLength(1, GridUnitType.Star);
            SplitterRowDef.Height = new GridLength(0);
            ReplyRowDef.Height    = new GridLength(0);
            ContentColDef.Width   = new GridLength(1, GridUnitType.Star);
            SplitterColDef.Width  = new GridLength(5);
            ReplyColDef.Width     = new GridLength(vm.ReplyPanelWidthPixels);
        }
        else
        {
            // Reply panel closed
            SplitterRowDef.Height = new GridLength(0);
            ReplyRowDef.Height    = new GridLength(0);
            SplitterColDef.Width  = new GridLength(0);
            ReplyColDef.Width     = new GridLength(0);
        }
    }

    private async void OnRowSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // ActualHeight is the size after the drag, in device-independent units, not a pixel value
        // from the event arguments.
        if (DataContext is MessageDetailViewModel vm)
            await vm.SaveReplyPanelHeightAsync(ReplyRowDef.ActualHeight);
    }

    private async void OnColSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (DataContext is MessageDetailViewModel vm)
            await vm.SaveReplyPanelWidthAsync(ReplyColDef.ActualWidth);
    }

    private static void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Allow inline resources embedded as data: URIs (e.g. small inline images
        // after HtmlSanitizationService has inlined cid: attachments).
        var uri = e.Request.Uri;
        // about: stays allowed so the document loaded with NavigateToString is not blocked as
        // well; data: URIs carry inline images and make no network request.
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            return;

        // Drop all other outbound requests — no remote images, trackers, fonts, or scripts.
        var env = (sender as CoreWebView2)?.Environment;
        // If the environment is missing, Response stays null and the request goes through
        // unblocked.
        e.Response = env?.CreateWebResourceResponse(null, 403, "Blocked", string.Empty);
    }

    private void NavigateToContent(string html)
    {
        // Before the core exists this call does nothing; OnLoaded replays the current content once
        // setup is done.
        if (WebView.CoreWebView2 != null)
            WebView.CoreWebView2.NavigateToString(
                string.IsNullOrEmpty(html)
                    ? "<html><head><style>html,body{background:#fff;color:#1a1a1a}</style></head><body></body></html>"
                    : InjectBaseStyle(html));
    }

    /// Inserts a base style that:
    /// • Zeroes the default browser body margin so whitespace shows our colour
    /// • Forces a white background, dark text and a light colour scheme
    /// • Normalises font, spacing and padding of emails that are not already
    ///   wrapped in a mail-reader element
    private static string InjectBaseStyle(string html)
    {
        // Inject inside <head> if present, otherwise just before <body>
        const string style =
            "<meta name=\"color-scheme\" content=\"light\">\r\n" +
            "<style>\r\n" +
            "html, body {\r\n" +
            "    background: #ffffff !important;\r\n" +
            "    color: #1E1B4B !important;\r\n" +
            "    color-scheme: light !important;\r\n" +
            "    margin: 0 !important;\r\n" +
            "    padding: 0 !important;\r\n" +
            "}\r\n\r\n" +
            "body:not(:has(.mail-reader)) {\r\n" +
            "    box-sizing: border-box !important;\r\n" +
            "    font-family: \"Segoe UI Variable\", \"Segoe UI\", Arial, sans-serif !important;\r\n" +
            "    font-size: 14px !important;\r\n" +
            "    line-height: 1.42 !important;\r\n" +
            "    padding: 16px 20px 24px 20px !important;\r\n" +
            "}\r\n\r\n" +
            "body:not(:has(.mail-reader)) * {\r\n" +
            "    font-family: \"Segoe UI Variable\", \"Segoe UI\", Arial, sans-serif !important;\r\n" +
            "    line-height: 1.42 !important;\r\n" +
            "}\r\n\r\n" +
            "body:not(:has(.mail-reader)) p {\r\n" +
            "    margin: 0 0 0.65em 0 !important;\r\n" +
            "    padding: 0 !important;\r\n" +
            "}\r\n\r\n" +
            "body:not(:has(.mail-reader)) div {\r\n" +
            "    margin-top: 0 !important;\r\n" +
            "    margin-bottom: 0 !important;\r\n" +
            "    padding-top: 0 !important;\r\n" +
            "    padding-bottom: 0 !important;\r\n" +
            "}\r\n" +
            "</style>";


        // Looks for the first "</head>" anywhere, so a match inside a comment or a script gets the
        // style too. For example, with "<html><head></head>" the style goes just before "</head>".
        int headEnd = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headEnd >= 0)
            return html.Insert(headEnd, style);


        int bodyStart = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        // With neither tag, the style is put in front of the HTML, which the parser still accepts.
        return bodyStart >= 0
            ? html.Insert(bodyStart, style)
            : style + html;
    }
}
