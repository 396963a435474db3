using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using SmartMail.AI;
using SmartMail.AI.Pipeline;
using SmartMail.Application;
using SmartMail.Application.Interfaces;
using SmartMail.Application.Services;
using SmartMail.Desktop.Messages;
using SmartMail.Desktop.Services;
using SmartMail.Desktop.ViewModels;
using SmartMail.Infrastructure;
using SmartMail.Infrastructure.Logging;
using SmartMail.Mail;
using SmartMail.Persistence;

namespace SmartMail.Desktop;

/// <summary>
/// Builds the same services as the MCP server, migrates the shared database, starts the
/// background work (mail sync, AI jobs, the MCP permission prompt) and shows the main window.
/// The main window ends the application when it closes.
/// </summary>
public partial class App : System.Windows.Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(SerilogFactory.CreateLogger(), dispose: true);
        builder.Services
            .AddApplicationServices()
            .AddPersistence()
            .AddInfrastructure()
            .AddMailServices()
            .AddAiServices();

        builder.Services.AddSingleton<DesktopNotificationService>();
        builder.Services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<DesktopNotificationService>());
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<NavigationViewModel>();
        builder.Services.AddSingleton<MessageListViewModel>();
        builder.Services.AddSingleton<MessageDetailViewModel>();
        builder.Services.AddTransient<ComposeViewModel>();
        builder.Services.AddTransient<AccountSetupViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<SearchViewModel>();
        builder.Services.AddTransient<AuditLogViewModel>();
        builder.Services.AddTransient<MailRulesViewModel>();
        builder.Services.AddTransient<StyleProfileViewModel>();

        builder.Services.AddSingleton<AiJobWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AiJobWorker>());
        builder.Services.AddHostedService<MailSyncWorker>();
        builder.Services.AddHostedService<PermissionPromptWorker>();

        _host = builder.Build();
        // The results of a finished AI job reach the message list and the open message.
        _host.Services.GetRequiredService<AiJobWorker>().JobFinished +=
            messageId => WeakReferenceMessenger.Default.Send(new AiJobFinishedMessage(messageId));
        using (var scope = _host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<MailDbContext>().Database.MigrateAsync();
        await _host.StartAsync();

        var window = new MainWindow(_host.Services.GetRequiredService<MainViewModel>(), _host.Services);
        await window.RestorePlacementAsync();
        await window.InitializeAsync();
        window.Show();

        // The update check at start runs only while the user keeps automatic updates on.
        using var settingsScope = _host.Services.CreateScope();
        if (await settingsScope.ServiceProvider.GetRequiredService<ApplicationSettingsService>().GetAutoUpdateEnabledAsync())
            _ = _host.Services.GetRequiredService<UpdateService>().CheckAndDownloadAsync(manual: false);
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            await _host.StopAsync(TimeSpan.FromSeconds(5));
            _host.Dispose();
        }
        base.OnExit(e);
    }
}
