using System.Text.Json;

namespace TorleVan.Infrastructure.FileSystem;

/// <summary>
/// Where each item the app moved to the trash came from: a small JSON file mapping the trashed path
/// to the original one, so the trash listing can show it and a restore knows where to put it back.
/// </summary>
public sealed class TrashRecord(string filePath)
{
    /// <summary>Beside the settings file.</summary>
    public static string DefaultFilePath { get; } =
        Path.Combine(Path.GetDirectoryName(JsonSettingsService.DefaultFilePath)!, "trash.json");

    private readonly string _filePath = filePath;
    private readonly Lock _lock = new();

    /// <summary>Original paths keyed by <see cref="Key"/> of the trashed path; empty when nothing is recorded.</summary>
    public IReadOnlyDictionary<string, string> OriginalPaths()
    {
        using var scope = _lock.EnterScope();
        return Read();
    }

    public void Add(string trashedPath, string originalPath)
    {
        using var scope = _lock.EnterScope();
        var paths = Read();
        paths[Key(trashedPath)] = originalPath;
        Write(paths);
    }

    public void Remove(string trashedPath)
    {
        using var scope = _lock.EnterScope();
        var paths = Read();
        if (paths.Remove(Key(trashedPath))) Write(paths);
    }

    /// <summary>The full path without a trailing separator.</summary>
    public static string Key(string fullPath) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));

    private Dictionary<string, string> Read()
    {
        var comparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        try
        {
            using var stream = File.OpenRead(_filePath);
            var paths = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            return paths is null ? new(comparer) : new(paths, comparer);
        }
        // A missing or damaged record is an empty one: the trash still lists, just without origins.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(comparer);
        }
    }

    private void Write(Dictionary<string, string> paths)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        var temporary = _filePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(paths));
        File.Move(temporary, _filePath, overwrite: true);
    }
}
