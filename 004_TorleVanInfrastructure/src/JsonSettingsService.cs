using System.Text.Json;
using System.Text.Json.Serialization;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure;

/// <summary>
/// The settings as one JSON file. A property the file lacks keeps the default AppSettings gives
/// it, and a file that can't be read or parsed reads as all defaults: settings never stop the
/// app from starting. What was loaded or saved last is kept, so the many Load calls don't each
/// go to disk.
/// </summary>
public sealed class JsonSettingsService(string filePath) : ISettingsService
{
    private const UnixFileMode UserOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Enums are written by name, so reordering an enum never changes a saved choice.
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// settings.json in the per-user settings folder: the local app-data folder on Windows,
    /// Application Support on macOS, and the XDG config folder elsewhere.
    /// </summary>
    public static string DefaultFilePath { get; } = Path.Combine(SettingsFolder(), "TorleVan", "settings.json");

    private readonly Lock _lock = new();
    private AppSettings? _current;

    public string FilePath => filePath;

    public AppSettings Load()
    {
        using var scope = _lock.EnterScope();
        return _current ??= Read();
    }

    public void Save(AppSettings settings)
    {
        using var scope = _lock.EnterScope();
        _current = settings;
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
            else Directory.CreateDirectory(folder, UserOnly | UnixFileMode.UserExecute);

            // Written beside the file and moved over it, so a failed write never leaves half a file.
            var replacement = filePath + ".new";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UserOnly;
            using (var stream = new FileStream(replacement, options))
                JsonSerializer.Serialize(stream, settings, Options);
            File.Move(replacement, filePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The settings stay in effect for this run; there is nowhere better to report this.
        }
    }

    private AppSettings Read()
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            return JsonSerializer.Deserialize<AppSettings>(stream, Options) ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            return new AppSettings();
        }
    }

    private static string SettingsFolder()
    {
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrEmpty(local) ? Path.GetTempPath() : local;
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS()) return Path.Combine(home, "Library", "Application Support");
        return Platform.XdgDirectories.GetRootedEnvironmentPath("XDG_CONFIG_HOME") ?? Path.Combine(home, ".config");
    }
}
