/*
 * The main window hosts the MainViewModel, a Windows Forms tray icon and the entry points to the
 * secondary windows. Requests from elsewhere arrive as messenger messages, and each handler moves
 * onto the window's dispatcher before it opens anything, so senders may post from any thread.
 * Startup code calls RestorePlacementAsync and InitializeAsync. InitializeAsync caches the
 * close-to-tray setting that OnClosing reads synchronously. Settings, folders and message services
 * are resolved from short-lived DI scopes, while the view models for child windows come from the
 * root provider. On final close, the placement is saved, the tray icon is disposed, the messenger
 * registration is removed and the application shuts down.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Desktop.Services;
using SmartMail.Desktop.ViewModels;
using SmartMail.Desktop.Windows;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;
using System.Linq;

namespace SmartMail.Desktop;

/// <summary>Main application window. Handles navigation, tray icon and settings.</summary>
public partial class MainWindow : Window,
    IRecipient<RequestComposeMessage>,
    IRecipient<RequestAddAccountMessage>,
    IRecipient<RequestEditAccountMessage>,
    IRecipient<OpenSettingsRequestedMessage>,
    IRecipient<RequestMoveToFolderMessage>
{
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    private readonly MainViewModel _viewModel;
    private readonly IServiceProvider _services;
    /// <summary>
    /// This stays false until InitializeAsync has read the stored setting, so closing the window
    /// before then exits normally. It is updated again whenever the settings dialog is accepted.
    /// </summary>
    private bool _closeToTray;

    public MainWindow(MainViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _services  = services;
        DataContext = viewModel;

        // The icon is created here and shown for the window's whole lifetime. It is disposed in
        // both ExitApplication and OnClosed.
        _trayIcon = CreateTrayIcon();

        // RegisterAll subscribes every IRecipient interface this class implements. It is balanced
        // by UnregisterAll in OnClosed.
        WeakReferenceMessenger.Default.RegisterAll(this);

        // GetService returns null when the notification service isn't registered, and the
        // null-conditional call then skips the hookup.
        services.GetService<DesktopNotificationService>()?.SetNotifyIcon(_trayIcon);
    }

    /// <summary>Restores window position and size persisted from the previous session.</summary>
    public async Task RestorePlacementAsync()
    {
        using var scope = _services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        var (left, top, width, height, state) = await settings.GetWindowPlacementAsync();

        // A NaN left is treated as "nothing saved". The stored bounds are applied only if they
        // overlap the working area of some currently attached screen, so a window saved on a
        // monitor that has since been unplugged falls back to the default startup location.
        if (!double.IsNaN(left) && IsOnAnyScreen(left, top, width, height))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left   = left;
            Top    = top;
            Width  = width;
            Height = height;
        }

        // The maximized state is applied even when the saved position was rejected. In that case
        // the window maximizes on the default screen.
        if (state == "Maximized")
            WindowState = WindowState.Maximized;
    }

    public async Task InitializeAsync()
    {
        await _viewModel.InitializeAsync();

        // Cache close-to-tray setting so it's ready synchronously
        using var scope = _services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        // Read once here so that OnClosing, which cannot await, has the value at hand.
        _closeToTray = await settings.GetCloseToTrayAsync();
    }

    // ── IRecipient implementations ────────────────────────────────────────────

    void IRecipient<RequestComposeMessage>.Receive(RequestComposeMessage msg)
        => Dispatcher.InvokeAsync(() => OpenComposeWindow(msg));

    void IRecipient<RequestAddAccountMessage>.Receive(RequestAddAccountMessage msg)
        => Dispatcher.InvokeAsync(() => OnAddAccount(this, new RoutedEventArgs()));

    void IRecipient<RequestEditAccountMessage>.Receive(RequestEditAccountMessage msg)
        => Dispatcher.InvokeAsync(() => OpenEditAccountWindow(msg.AccountId));

    void IRecipient<OpenSettingsRequestedMessage>.Receive(OpenSettingsRequestedMessage msg)
        => Dispatcher.InvokeAsync(() => OnOpenSettings(this, new RoutedEventArgs()));

    void IRecipient<RequestMoveToFolderMessage>.Receive(RequestMoveToFolderMessage msg)
        => Dispatcher.InvokeAsync(async () =>
        {
            // Awaited here, so a failed folder lookup or move reaches the user instead of vanishing.
            try { await ShowMoveToFolderDialogAsync(msg.Message); }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Verplaatsen mislukt: {ex.Message}", "Verplaatsen naar map",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });

    // ── Move to folder dialog ─────────────────────────────────────────────────

    private async Task ShowMoveToFolderDialogAsync(MailMessage message)
    {
        using var scope = _services.CreateScope();
        var folderRepo      = scope.ServiceProvider.GetRequiredService<IMailFolderRepository>();
        var messageService  = scope.ServiceProvider.GetRequiredService<MessageService>();

        // The message's own folder is excluded so the user cannot "move" a message into the folder
        // it is already in. The rest are ordered by SortOrder, with DisplayName breaking ties.
        var folders = (await folderRepo.GetByAccountAsync(message.AccountId))
            .Where(f => f.Id != message.FolderId)
            .OrderBy(f => f.SortOrder)
            .ThenBy(f => f.DisplayName)
            .ToList();

        if (folders.Count == 0)
        {
            MessageBox.Show(this, "Geen andere mappen beschikbaar voor dit account.",
                "Verplaatsen naar map", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Windows.MoveToFolderDialog(folders) { Owner = this };
        // If the dialog is cancelled or nothing is selected, the message is left where it was and
        // no notifications are sent.
        if (dlg.ShowDialog() != true || dlg.SelectedFolder is null) return;

        await messageService.MoveToFolderAsync(message.Id, dlg.SelectedFolder.Id);

        // These are sent only after MoveToFolderAsync completes. If the move throws, neither
        // message is sent and the exception surfaces in the Receive handler's catch.
        WeakReferenceMessenger.Default.Send(new MessageMovedMessage(message.Id));
        WeakReferenceMessenger.Default.Send(new BulkActionCompletedMessage());
    }

    // ── Compose ───────────────────────────────────────────────────────────────

    private async void OpenComposeWindow(RequestComposeMessage msg)
    {
        var vm = _services.GetRequiredService<ComposeViewModel>();
        // The reply, reply-all or forward data is loaded before the window is shown, so the window
        // opens already filled in.
        await vm.InitializeAsync(msg.InReplyTo, msg.ReplyAll, msg.Forward);
        var win = new Windows.ComposeWindow { DataContext = vm, Owner = this };
        win.Show();
    }

    private void OnNewMessage(object sender, RoutedEventArgs e)
    {
        var vm = _services.GetRequiredService<ComposeViewModel>();
        // Initialization is not awaited here, so a blank compose window opens at once while the
        // view model finishes loading.
        _ = vm.InitializeAsync();
        var win = new Windows.ComposeWindow { DataContext = vm, Owner = this };
        win.Show();
    }

    // ── Account management ────────────────────────────────────────────────────

    private void OnAddAccount(object sender, RoutedEventArgs e)
    {
        var vm     = _services.GetRequiredService<AccountSetupViewModel>();
        var dialog = new Windows.AccountSetupWindow { DataContext = vm, Owner = this };
        // ShowDialog makes account setup modal, which blocks the main window until it is closed.
        dialog.ShowDialog();
    }

    private async void OpenEditAccountWindow(int accountId)
    {
        var vm     = _services.GetRequiredService<AccountSetupViewModel>();
        // The existing account is loaded before the dialog appears, unlike OnAddAccount, which
        // shows an empty form.
        await vm.InitializeForEditAsync(accountId);
        var dialog = new Windows.AccountSetupWindow { DataContext = vm, Owner = this };
        dialog.ShowDialog();
    }

    // ── Settings ──────────────────────────────────────────────────────────────

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        var vm = _services.GetRequiredService<SettingsViewModel>();
        // LoadAsync is not awaited, so the dialog opens while the settings are still loading.
        _ = vm.LoadAsync();
        var dialog = new Windows.SettingsWindow { DataContext = vm, Owner = this };
        // Values are copied back only when the dialog returns true. Cancelling keeps the previous
        // test mode and close-to-tray behaviour.
        if (dialog.ShowDialog() == true)
        {
            _viewModel.IsTestModeActive = vm.IsTestMode;
            _closeToTray = vm.CloseToTray;
        }
    }

    private void OnOpenSearch(object sender, RoutedEventArgs e)
    {
        var vm     = _services.GetRequiredService<SearchViewModel>();
        _ = vm.InitializeAsync();
        var window = new Windows.SearchWindow { DataContext = vm, Owner = this };
        window.Show();
    }

    private void OnOpenAuditLog(object sender, RoutedEventArgs e)
    {
        var vm     = _services.GetRequiredService<AuditLogViewModel>();
        _ = vm.LoadAsync();
        var window = new Windows.AuditLogWindow { DataContext = vm, Owner = this };
        window.Show();
    }

    private void OnOpenMailRules(object sender, RoutedEventArgs e)
    {
        var vm = _services.GetRequiredService<MailRulesViewModel>();
        _ = vm.LoadAsync();
        var window = new Windows.MailRulesWindow { DataContext = vm, Owner = this };
        // Mail rules open modally, while the search and audit log windows are modeless.
        window.ShowDialog();
    }

    private void OnOpenShortcuts(object sender, RoutedEventArgs e)
    {
        var window = new Windows.ShortcutsWindow { Owner = this };
        window.Show();
    }

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        var updates = _viewModel.Updates;

        // When the app is not an installed build, only the current version and status text are
        // shown, and no update check is made.
        if (!updates.IsInstalled)
        {
            MessageBox.Show(this,
                $"Je gebruikt versie {updates.CurrentVersion}.\n\n{updates.StatusText}",
                "Controleren op updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // If the check finds nothing or fails, the status text explains why. The message box uses
        // the warning icon only for UpdateStatus.Failed and the information icon otherwise.
        var ok = await updates.CheckAndDownloadAsync(manual: true);
        if (!ok)
        {
            MessageBox.Show(this, updates.StatusText, "Controleren op updates",
                MessageBoxButton.OK,
                updates.Status == UpdateStatus.Failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(this,
            $"SmartMail {updates.AvailableVersion} is gedownload.\n\nNu herstarten om bij te werken?",
            "Update beschikbaar", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // The downloaded update is applied and the app restarted only if the user agrees. Choosing
        // No leaves the download in place.
        if (result == MessageBoxResult.Yes)
            updates.ApplyAndRestart();
    }

    // ── Keyboard shortcuts ────────────────────────────────────────────────────

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            OnOpenShortcuts(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // The modifier test requires Ctrl alone, so Ctrl+Shift+N or Ctrl+Alt+F fall through
            // unhandled.
            switch (e.Key)
            {
                case Key.F:
                    OnOpenSearch(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.N:
                    OnNewMessage(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.OemComma:
                    OnOpenSettings(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        }
        // The base is called even for handled keys, so WPF's own preview routing still runs.
        base.OnPreviewKeyDown(e);
    }

    // ── System tray ───────────────────────────────────────────────────────────

    private static System.Drawing.Icon LoadAppIcon()
    {
        var stream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/mailbox.ico"))?.Stream;
        // If the embedded icon resource cannot be found, the stock application icon is used
        // instead.
        return stream is not null
            ? new System.Drawing.Icon(stream)
            : System.Drawing.SystemIcons.Application;
    }

    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        var icon = new System.Windows.Forms.NotifyIcon
        {
            Text    = "SmartMail",
            Visible = true,
            Icon    = LoadAppIcon(),
        };

        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        contextMenu.Items.Add("Openen",          null, (_, _) => ShowMainWindow());
        contextMenu.Items.Add("-");
        // Menu callbacks come from Windows Forms, so Dispatcher.Invoke runs the compose logic on
        // the window's dispatcher.
        contextMenu.Items.Add("Nieuw bericht",   null, (_, _) => Dispatcher.Invoke(OnNewMessageFromTray));
        contextMenu.Items.Add("-");
        contextMenu.Items.Add("Testmodus aan/uit", null, (_, _) => _viewModel.IsTestModeActive = !_viewModel.IsTestModeActive);
        contextMenu.Items.Add("-");
        // Exit goes through ExitApplication rather than Close, so it is not cancelled when
        // close-to-tray is enabled.
        contextMenu.Items.Add("Afsluiten",       null, (_, _) => ExitApplication());

        icon.ContextMenuStrip = contextMenu;
        icon.DoubleClick += (_, _) => ShowMainWindow();
        return icon;
    }

    private void OnNewMessageFromTray()
    {
        ShowMainWindow();
        OnNewMessage(this, new RoutedEventArgs());
    }

    private void ShowMainWindow()
    {
        // Show brings back a window hidden by OnClosing, setting Normal undoes a minimize (and
        // also un-maximizes), and Activate brings the window to the foreground.
        Dispatcher.Invoke(() =>
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        });
    }

    private void ExitApplication()
    {
        // Hiding the icon before disposing it removes it from the notification area right away.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    // ── Window events ─────────────────────────────────────────────────────────

    protected override void OnClosing(CancelEventArgs e)
    {
        // With close-to-tray enabled, the close is cancelled and the window is only hidden, so
        // OnClosed does not run and the app keeps living in the tray.
        if (_closeToTray)
        {
            e.Cancel = true;
            Hide();
        }
    }

    /// <summary>Saves the current window position, size and maximized state synchronously.</summary>
    private void SaveWindowPlacement()
    {
        // While maximized or minimized, Left/Top/Width/Height describe the current state, so
        // RestoreBounds supplies the normal bounds instead. A window maximized from 100,100 at
        // 800×600 is saved as those bounds plus "Maximized", and RestorePlacementAsync reapplies
        // both.
        var (left, top, width, height) = WindowState != WindowState.Normal
            ? (RestoreBounds.Left, RestoreBounds.Top, RestoreBounds.Width, RestoreBounds.Height)
            : (Left, Top, Width, Height);

        // A minimized window is recorded as "Normal", so the next session never starts minimized.
        var state = WindowState == WindowState.Maximized ? "Maximized" : "Normal";

        using var scope = _services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<ApplicationSettingsService>();
        // OnClosed cannot await, so this blocks until the save finishes before shutdown proceeds.
        // Running the task on the thread pool keeps its continuations off the blocked UI thread.
        // The scope stays alive until the save completes.
        Task.Run(() => svc.SetWindowPlacementAsync(left, top, width, height, state)).GetAwaiter().GetResult();
    }

    private static bool IsOnAnyScreen(double left, double top, double width, double height)
    {
        var rect = new System.Drawing.Rectangle(
            (int)left, (int)top, (int)width, (int)height);
        // Any overlap with a screen's working area is enough, so a window that is only partly
        // visible is still accepted.
        return System.Windows.Forms.Screen.AllScreens
            .Any(s => s.WorkingArea.IntersectsWith(rect));
    }

    protected override void OnClosed(EventArgs e)
    {
        // The placement is saved first, while the window's bounds and state can still be read.
        // Then the tray icon and the messenger registration are cleaned up before the whole
        // application is shut down.
        SaveWindowPlacement();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        WeakReferenceMessenger.Default.UnregisterAll(this);
        System.Windows.Application.Current.Shutdown();
        base.OnClosed(e);
    }
}
