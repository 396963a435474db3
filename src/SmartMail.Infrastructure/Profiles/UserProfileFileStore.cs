/*
 * Stores style profiles as Markdown files in one folder under local application data, with a
 * .history subfolder of earlier copies. Methods that take a name resolve it through GetSafePath.
 * SaveFileAsync archives the old content before overwriting, whereas WriteFileAsync overwrites
 * directly. GetAllFilesWithVersionsAsync reads the archived copies back as numbered versions that
 * end with the current file.
 */
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Entities;

namespace SmartMail.Infrastructure.Profiles;

/// <summary>
/// IStyleProfileStore implementatie via bestanden in %LOCALAPPDATA%\SmartMail\user-profile\*.md.
/// Templates worden als Markdown bestanden opgeslagen.
/// </summary>
public sealed class UserProfileFileStore : IStyleProfileStore
{
    private readonly string _profileDirectory;

    public UserProfileFileStore()
    {
        _profileDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SmartMail", "user-profile");
        // The constructor creates the folder up front, so the listing methods can call
        // Directory.GetFiles without failing on a missing directory.
        Directory.CreateDirectory(_profileDirectory);
    }

    public Task<IReadOnlyList<StyleProfileFileInfo>> GetAllFilesAsync(CancellationToken ct = default)
    {
        // Reads every profile eagerly and synchronously, then wraps the list in a completed task.
        // The category is the name without extension with hyphens turned into spaces, so
        // formal-reply.md becomes formal reply.
        var files = Directory.GetFiles(_profileDirectory, "*.md")
            .Select(path =>
            {
                var name = Path.GetFileName(path);
                var content = File.ReadAllText(path);
                var updated = File.GetLastWriteTimeUtc(path);
                var category = Path.GetFileNameWithoutExtension(name).Replace('-', ' ');
                return new StyleProfileFileInfo(name, category, content, updated);
            })
            .ToList();

        return Task.FromResult<IReadOnlyList<StyleProfileFileInfo>>(files);
    }

    public async Task<string> ReadFileAsync(string fileName, CancellationToken ct = default)
    {
        var path = GetSafePath(fileName);
        // A missing file yields an empty string rather than an exception.
        if (!File.Exists(path)) return string.Empty;
        return await File.ReadAllTextAsync(path, ct);
    }

    public async Task WriteFileAsync(string fileName, string content, CancellationToken ct = default)
    {
        var path = GetSafePath(fileName);
        await File.WriteAllTextAsync(path, content, ct);
    }

    public async Task SaveFileAsync(string fileName, string content, string changeReason, CancellationToken ct = default)
    {
        var path = GetSafePath(fileName);
        var historyDir = Path.Combine(_profileDirectory, ".history");
        Directory.CreateDirectory(historyDir);

        // Only an existing file is archived. The copy's name is the profile name plus a 14-digit
        // UTC timestamp to the second, which sorts lexically in chronological order.
        if (File.Exists(path))
        {
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var historyFile = Path.Combine(historyDir, $"{Path.GetFileNameWithoutExtension(fileName)}_{timestamp}.md");
            await File.WriteAllTextAsync(historyFile, await File.ReadAllTextAsync(path, ct), ct);
        }

        await File.WriteAllTextAsync(path, content, ct);
    }

    public Task<bool> ExistsAsync(string fileName, CancellationToken ct = default)
        => Task.FromResult(File.Exists(GetSafePath(fileName)));

    public Task<IReadOnlyList<StyleProfileFile>> GetAllFilesWithVersionsAsync(CancellationToken ct = default)
    {
        var historyDir = Path.Combine(_profileDirectory, ".history");
        var result = new List<StyleProfileFile>();
        // File and version ids follow the enumeration order of each call, so they are not stable
        // between calls.
        var nextFileId = 1;

        foreach (var path in Directory.GetFiles(_profileDirectory, "*.md"))
        {
            var fileName = Path.GetFileName(path);
            var category = Path.GetFileNameWithoutExtension(fileName).Replace('-', ' ');
            var currentContent = File.ReadAllText(path);

            var versions = new List<StyleProfileVersion>();
            var nextVersionId = 1;

            if (Directory.Exists(historyDir))
            {
                // The prefix pattern also matches other profiles whose name starts with this name
                // plus an underscore, for example "a_*.md" matches history of "a_b.md"; only names
                // of exactly this name, an underscore and the 14-digit timestamp are kept.
                var historyPattern = Path.GetFileNameWithoutExtension(fileName) + "_*.md";
                // For notes.md the pattern notes_*.md is 10 characters. Removing the 4 characters
                // of *.md leaves 6 for notes_, and adding 14 gives 20, the only accepted history
                // name length.
                var historyNameLength = historyPattern.Length - "*.md".Length + "yyyyMMddHHmmss".Length;
                foreach (var histPath in Directory.GetFiles(historyDir, historyPattern)
                    .Where(f => Path.GetFileNameWithoutExtension(f).Length == historyNameLength).OrderBy(f => f))
                {
                    // Initializers run in order, so Id and VersionNumber get the same value before
                    // the counter advances, and the history copies become versions 1 to n.
                    versions.Add(new StyleProfileVersion
                    {
                        Id = nextVersionId,
                        StyleProfileFileId = nextFileId,
                        VersionNumber = nextVersionId++,
                        Content = File.ReadAllText(histPath),
                        CreatedAt = File.GetLastWriteTimeUtc(histPath),
                        CreatedBy = "Auto"
                    });
                }
            }

            // Huidige versie altijd als laatste toevoegen
            versions.Add(new StyleProfileVersion
            {
                Id = nextVersionId,
                StyleProfileFileId = nextFileId,
                VersionNumber = nextVersionId,
                Content = currentContent,
                CreatedAt = File.GetLastWriteTimeUtc(path),
                CreatedBy = "Huidig"
            });

            // nextFileId advances only here, after the versions have captured it, so each
            // version's StyleProfileFileId equals its file's Id.
            result.Add(new StyleProfileFile
            {
                Id = nextFileId++,
                FileName = fileName,
                Category = category,
                UpdatedAt = File.GetLastWriteTimeUtc(path),
                Versions = versions
            });
        }

        return Task.FromResult<IReadOnlyList<StyleProfileFile>>(result);
    }

    /// <summary>
    /// Path.GetFileName keeps only the last segment, so ..\other\x.md resolves to x.md inside the
    /// profile folder. A name ending in a separator leaves nothing and is rejected. No .md is
    /// appended, so a name without that extension is stored but never listed.
    /// </summary>
    private string GetSafePath(string fileName)
    {
        var safe = Path.GetFileName(fileName); // prevent path traversal
        if (string.IsNullOrWhiteSpace(safe)) throw new ArgumentException("Ongeldige bestandsnaam.", nameof(fileName));
        return Path.Combine(_profileDirectory, safe);
    }
}
