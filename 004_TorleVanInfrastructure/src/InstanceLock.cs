namespace TorleVan.Infrastructure;

/// <summary>
/// The claim of the first running copy: a file in the settings folder held open with no
/// sharing for as long as the process runs. The system lets go of it when the process ends,
/// however it ends, so a crash never leaves a stale lock.
/// </summary>
public static class InstanceLock
{
    public static string DefaultFilePath { get; } =
        Path.Combine(Path.GetDirectoryName(JsonSettingsService.DefaultFilePath)!, "instance.lock");

    /// <summary>
    /// The held lock, released when disposed; null while another copy holds it.
    /// </summary>
    public static IDisposable? TryAcquire(string path)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        try
        {
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
            else
            {
                // The settings folder is the owner's alone, as JsonSettingsService makes it.
                Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            return new FileStream(path, options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A lock that can't be taken at all is treated like a held one: the start goes
            // through the channel, and runs on its own when no copy answers.
            return null;
        }
    }
}
