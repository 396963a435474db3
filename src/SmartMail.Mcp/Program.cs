using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using SmartMail.AI;
using SmartMail.Application;
using SmartMail.Infrastructure;
using SmartMail.Infrastructure.Logging;
using SmartMail.Mail;
using SmartMail.Mcp;
using SmartMail.Persistence;

// The MCP server over stdio. Standard output carries the protocol, so nothing else may write
// there: the log goes to the Serilog file only.
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSerilog(SerilogFactory.CreateLogger(), dispose: true);

builder.Services
    .AddApplicationServices()
    .AddPersistence()
    .AddInfrastructure()
    .AddMailServices()
    .AddAiServices();
builder.Services.AddSingleton<BatchPreviewStore>();
builder.Services.AddScoped<McpPermissionService>();
builder.Services.AddMcpServer().WithStdioServerTransport().WithToolsFromAssembly();

var host = builder.Build();
using (var scope = host.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<MailDbContext>().Database.Migrate();
await host.RunAsync();
