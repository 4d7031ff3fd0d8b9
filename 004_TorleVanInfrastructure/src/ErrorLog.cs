using System.Text;

namespace TorleVan.Infrastructure;

/// <summary>
/// Persists detailed error reports to a log file in a writable per-user directory, so users
/// have something useful to attach to a bug report after an unhandled failure.
///
/// Best-effort by design: if writing fails, these calls do nothing rather than throwing,
/// because the most useful moment is also the worst one — when the app is already showing an
/// unexpected error, or about to exit from one.
///
/// The log stays bounded. It accumulates across sessions, but once appending an entry would
/// take it past <see cref="MaxLength"/>, only the newest part survives, trimmed back to about
/// half of the cap.
/// </summary>
public sealed class ErrorLog
{
    /// <summary>
    /// The most the file may grow to before older entries are dropped.
    /// </summary>
    public const int MaxLength = 512 * 1024;

    /// <summary>Where the log goes when nothing else has been chosen.</summary>
    public static string DefaultFilePath { get; } = BuildDefaultFilePath();

    private const UnixFileMode UserOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private readonly Lock _lock = new();
    private string _filePath;

    /// <summary>
    /// The path needs a directory part. With a bare file name, the folder cannot be created and
    /// Write does nothing.
    /// </summary>
    public ErrorLog(string filePath) => _filePath = filePath;

    public string FilePath => _filePath;

    private string CrashFilePath => Path.Combine(Path.GetDirectoryName(_filePath)!, CrashMarkerFile);

    /// <summary>
    /// Appends a report under a separator line.
    /// </summary>
    public void Write(string report)
    {
        // This lock only orders calls on this instance. Other instances or processes using the
        // same path are not coordinated.
        using var scope = _lock.EnterScope();

        try
        {
            CreateFolder();

            var entry = Separator + report.TrimEnd() + Environment.NewLine;

            // With the 512 KiB cap, an old log of up to 2 MiB keeps about its newest 256 KiB of
            // text plus the new entry, and a larger one is dropped entirely.
            if (File.Exists(_filePath) && new FileInfo(_filePath).Length + entry.Length > MaxLength)
            {
                // Over the cap once this one is appended. Keep the newest half of the old log
                // (dropping it entirely when it has grown far past the cap) and replace the file
                // through a sibling, so a failed write never leaves a truncated log behind.
                string carried = new FileInfo(_filePath).Length > MaxLength * 4L
                    ? ""
                    : KeepNewest(File.ReadAllText(_filePath), MaxLength / 2);
                string replacement = _filePath + ".new";

                WriteText(replacement, carried + entry, FileMode.Create);
                File.Move(replacement, _filePath, true);
            }
            else
            {
                WriteText(_filePath, entry, FileMode.Append);
            }
        }
        catch (Exception)
        {
            // Never let diagnostics become the failure. There is nowhere better to report this.
        }
    }

    /// <summary>
    /// Records a report that might be the last thing this process ever does.
    ///
    /// It is appended to the accumulating log and also persisted where the next launch can
    /// find it (see <see cref="TakeCrashReport"/>).
    /// </summary>
    public void WriteCrash(string report)
    {
        // Write takes the lock itself, so it runs before this method takes it. The log entry and
        // the marker are therefore two separate steps.
        Write(report);

        using var scope = _lock.EnterScope();

        try
        {
            // No appending here: this always describes the single crash in hand, and the one
            // before it belongs in the main log (above), not as a stale marker.
            WriteText(CrashFilePath, report, FileMode.Create);
        }
        catch (Exception)
        {
            // See Write — diagnostics never become the failure.
        }
    }

    /// <summary>
    /// Returns a report left behind by a previous run, and removes it.
    ///
    /// Returns <c>null</c> when nothing is pending, and when the marker is there but empty or
    /// larger than <see cref="MaxLength"/>.
    /// </summary>
    public string? TakeCrashReport()
    {
        using var scope = _lock.EnterScope();

        string path = CrashFilePath;

        try
        {
            if (!File.Exists(path))
                return null;

            // An oversized marker is not read; it is removed all the same.
            string? report = new FileInfo(path).Length <= MaxLength ? File.ReadAllText(path) : null;
            // The marker is deleted even when it is too large to read, so it cannot come back on
            // every launch. If the delete throws, the marker stays for the next call.
            File.Delete(path);

            return string.IsNullOrWhiteSpace(report) ? null : report;
        }
        catch (Exception)
        {
            return null; // a diagnostics path must never become the failure it is diagnosing
        }
    }

    /// <summary>
    /// The last <paramref name="maxLines"/> lines of the log, or <c>null</c> when there is
    /// nothing there.
    ///
    /// Reads only the end of the file, so an oversized log is never taken whole into memory.
    /// </summary>
    public string? ReadTail(int maxLines)
    {
        using var scope = _lock.EnterScope();

        try
        {
            if (!File.Exists(_filePath))
                return null;

            const int window = 64 * 1024;

            // The share flags let other handles write to, or move over, the log during the read.
            using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reading starts 64 KiB before the end, so a 200 KiB log is read from the 136 KiB
            // mark.
            stream.Seek(Math.Max(0, stream.Length - window), SeekOrigin.Begin);

            var lines = new StreamReader(stream).ReadToEnd()
                .Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .ToList();

            // When only the last 64 KiB was read, the first line may begin partway through, so it
            // is dropped.
            if (stream.Length > window && lines.Count > 0)
                lines.RemoveAt(0);

            // The log ends with a newline, which leaves an empty last element after the split.
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
                lines.RemoveAt(lines.Count - 1);

            // A maxLines of zero or less yields an empty tail, and so null.
            var tail = string.Join("\n", lines.TakeLast(maxLines)).Trim('\n');
            return tail.Length == 0 ? null : tail;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void CreateFolder()
    {
        string folder = Path.GetDirectoryName(_filePath)!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(folder);
            return;
        }

        // On Unix the folder is owner-only. The execute bit is what lets the owner enter it.
        Directory.CreateDirectory(folder, UserOnly | UnixFileMode.UserExecute);
    }

    private static void WriteText(string path, string text, FileMode mode)
    {
        // Readable and writable by the owning user only.
        var options = new FileStreamOptions { Mode = mode, Access = FileAccess.Write, Share = FileShare.Read };
        // The Unix mode is set only off Windows.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UserOnly;

        // No byte-order mark is written, so appends and replacements emit only the text.
        using var stream = new StreamWriter(path, new UTF8Encoding(false), options);
        stream.Write(text);
    }

    /// <summary>
    /// The separator opens with a line break, so every entry starts on a fresh line. KeepNewest
    /// finds entry boundaries by this exact string.
    /// </summary>
    private static string Separator => Environment.NewLine + new string('─', 8) + Environment.NewLine;

    /// <summary>
    /// Where the last crash report waits for the next launch. A sibling of the log itself, so
    /// there is only one place to look for everything a crash left behind.
    /// </summary>
    private const string CrashMarkerFile = "last-crash.txt";

    /// <summary>
    /// Keeps the newest part of a log whose oldest part no longer fits under the cap.
    ///
    /// Trims at the first entry separator within the newest <paramref name="maxLength"/>
    /// characters, so only whole entries are kept; when there is none, nothing is kept.
    /// </summary>
    private static string KeepNewest(string log, int maxLength)
    {
        if (log.Length <= maxLength)
            return log;

        // For example, a 300 KiB log trimmed to 256 KiB is searched from the 44 KiB mark, and
        // everything before the first separator found there is lost.
        int boundary = log.IndexOf(Separator, log.Length - maxLength, StringComparison.Ordinal);
        return boundary >= 0 ? log[boundary..] : "";
    }

    /// <summary>
    /// Where to keep the log: the local app-data folder on Windows, Library/Logs on macOS and
    /// the XDG state folder elsewhere.
    /// </summary>
    private static string BuildDefaultFilePath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(WindowsLocalFolder(), "TorleVan", "Logs", "TorleVan.log");

        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Logs",
                "TorleVan",
                "TorleVan.log");
        }

        return Path.Combine(LinuxStateFolder(), "TorleVan", "TorleVan.log");
    }

    /// <summary>
    /// %LOCALAPPDATA% — the per-user writable root, which is not AppData\Roaming.
    /// </summary>
    private static string WindowsLocalFolder()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // If there is no local app-data folder, the temp folder is used.
        return string.IsNullOrEmpty(local) ? Path.GetTempPath() : local;
    }

    /// <summary>
    /// The XDG state base directory, for logs and other non-roaming runtime state.
    /// </summary>
    private static string LinuxStateFolder()
    {
        var stateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        // A relative XDG_STATE_HOME is ignored in favour of ~/.local/state.
        return string.IsNullOrEmpty(stateHome) || !Path.IsPathFullyQualified(stateHome)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state")
            : stateHome;
    }
}
