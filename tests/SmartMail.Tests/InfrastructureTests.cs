/*
 * Runs three infrastructure pieces against the real machine: the Windows credential store, the
 * style profile file store and the Serilog logger factory. Each test builds its names from a fresh
 * GUID, so runs do not collide and nothing exists beforehand. The profile and log checks assume
 * both components write under DataDir.
 */
using SmartMail.Infrastructure.Logging;
using SmartMail.Infrastructure.Profiles;
using SmartMail.Infrastructure.Secrets;
using Xunit;

namespace SmartMail.Tests;

public class InfrastructureTests
{
    /// <summary>
    /// The profile store and the logger are expected to use this folder, and the escape and
    /// log-file assertions depend on it.
    /// </summary>
    private static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartMail");

    [Fact]
    public async Task Secrets_are_stored_read_and_deleted_through_the_credential_manager()
    {
        var key = $"SmartMail/test/{Guid.NewGuid():N}";
        // Two separate instances show that a stored value lives in the credential manager rather
        // than in one object.
        var writer = new WindowsCredentialStore();
        var reader = new WindowsCredentialStore();

        Assert.Null(await reader.RetrieveAsync(key));
        Assert.False(await reader.ExistsAsync(key));

        await writer.StoreAsync(key, "geheim wachtwoord é€");
        Assert.True(await reader.ExistsAsync(key));
        Assert.Equal("geheim wachtwoord é€", await reader.RetrieveAsync(key));

        // Storing again under an existing key replaces the old value.
        await writer.StoreAsync(key, "nieuw");
        Assert.Equal("nieuw", await reader.RetrieveAsync(key));

        await reader.DeleteAsync(key);
        // The second delete checks that removing an absent key does not throw.
        await reader.DeleteAsync(key);
        Assert.False(await writer.ExistsAsync(key));
        Assert.Null(await writer.RetrieveAsync(key));
    }

    [Fact]
    public async Task Style_profile_saves_keep_history_oldest_first_and_stay_inside_the_folder()
    {
        var store = new UserProfileFileStore();
        var name = $"toon-{Guid.NewGuid():N}.md";

        await store.SaveFileAsync(name, "versie 1", "eerste");
        await store.SaveFileAsync(name, "versie 2", "tweede");
        // The pause puts more than a second between the second and third saves, so the ordering
        // check covers both close and spaced saves.
        await Task.Delay(1100);
        await store.SaveFileAsync(name, "versie 3", "derde");

        Assert.Equal("versie 3", await store.ReadFileAsync(name));
        var file = (await store.GetAllFilesWithVersionsAsync()).Single(f => f.FileName == name);
        Assert.Equal(["versie 1", "versie 2", "versie 3"], file.Versions.Select(v => v.Content));
        Assert.Equal([1, 2, 3], file.Versions.Select(v => v.VersionNumber));
        Assert.Contains(await store.GetAllFilesAsync(), f => f.FileName == name && f.Content == "versie 3");

        // A path that climbs out of the folder is cut down to its file name.
        var escape = $"escape-{Guid.NewGuid():N}.md";
        await store.WriteFileAsync("../../" + escape, "x");
        // The file must not appear beside the data folder, and the next line shows it landed
        // inside under its bare name.
        Assert.False(File.Exists(Path.Combine(DataDir, "..", escape)));
        Assert.True(await store.ExistsAsync(escape));
        // A name ending in a separator has no file-name part, so it is rejected rather than cut
        // down.
        await Assert.ThrowsAsync<ArgumentException>(() => store.ReadFileAsync("map/"));
        // A missing file reads as an empty string instead of throwing.
        Assert.Equal(string.Empty, await store.ReadFileAsync("ontbreekt.md"));
    }

    [Fact]
    public void Serilog_writes_the_days_file()
    {
        var marker = Guid.NewGuid().ToString("N");
        // Disposing the logger before the file is read flushes what was written.
        using (var logger = (IDisposable)SerilogFactory.CreateLogger())
            ((Serilog.ILogger)logger).Information("Testregel {Marker}", marker);

        var file = Path.Combine(DataDir, "logs", $"aimail_{DateTime.Now:yyyyMMdd}.log");
        Assert.True(File.Exists(file));
        // FileShare.ReadWrite lets the read succeed while another writer still holds the log file
        // open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Assert.Contains(marker, new StreamReader(stream).ReadToEnd());
    }
}
