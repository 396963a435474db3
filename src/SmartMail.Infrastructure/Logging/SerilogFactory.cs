/*
 * Builds the Serilog logger: a daily rolling file under local application data, plus a console
 * sink only in debug mode, where the minimum level also drops from Information to Debug.
 */
using Serilog;
using Serilog.Events;

namespace SmartMail.Infrastructure.Logging;

public static class SerilogFactory
{
    public static ILogger CreateLogger(bool debugMode = false)
    {
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartMail", "logs");
        // Creates the logs folder if absent and does nothing when it already exists.
        Directory.CreateDirectory(logDir);

        var logPath = Path.Combine(logDir, "aimail_.log");

        // Rolling by day inserts the date before the extension, each file is capped at
        // 1024*1024*1024 bytes (1 GiB), and at most 30 files are retained.
        var config = new LoggerConfiguration()
            .MinimumLevel.Is(debugMode ? LogEventLevel.Debug : LogEventLevel.Information)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: logPath,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

        if (debugMode)
        {
            config = config.WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        }

        return config.CreateLogger();
    }
}
