using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Persistence;

namespace SmartMail.Tests;

/// <summary>
/// A migrated SQLite file of its own for one test, removed afterwards.
/// </summary>
public sealed class TestDb : IDisposable
{
    private readonly string _path;

    public TestDb(string? path = null)
    {
        _path = path ?? Path.Combine(Path.GetTempPath(), $"smartmail-test-{Guid.NewGuid():N}.db");
        using var db = Create();
        db.Database.Migrate();
    }

    public string ConnectionString => $"Data Source={_path};Pooling=False";

    public MailDbContext Create()
        => new(new DbContextOptionsBuilder<MailDbContext>().UseSqlite(ConnectionString).Options);

    /// <summary>
    /// The services as AddPersistence registers them, pointed at this file.
    /// </summary>
    public ServiceProvider Services(Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection().AddLogging().AddPersistence();
        services.ConfigureDbContext<MailDbContext>(o => o.UseSqlite(ConnectionString));
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public void Dispose() => File.Delete(_path);
}
