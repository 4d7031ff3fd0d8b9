using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TorleVan.Core.Abstractions;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// Makes TorleVan the handler for the folder verb in the current user's
/// Windows shell registry, and can hand control back to the remembered
/// previous folder default.
/// </summary>
public sealed class WindowsDefaultFileViewer : IDefaultFileViewer
{
    internal const string Verb = "TorleVan";
    internal const string VerbText = "Open in TorleVan";
    internal const string PreviousDefaultValue = "TorleVanPreviousDefault";

    // File Explorer's folder opener.
    internal const string FileExplorerOpener = @"CLSID\{52205fd8-5dfb-447d-801a-d0b52f2e83e1}";
    internal static readonly string[] FolderClasses = ["Directory", "Drive"];

    private readonly IUserClassesRegistry _registry;
    private readonly string? _appPath;

    internal WindowsDefaultFileViewer(IUserClassesRegistry registry, string? appPath)
    {
        _registry = registry;
        // Only an absolute drive or UNC path to TorleVan.exe is accepted. A '%' is refused
        // because the shell would expand it as an environment variable inside the command.
        _appPath = appPath is not null && IsAppFile(appPath) && IsFullWindowsPath(appPath) && !appPath.Contains('%')
            ? appPath : null;
    }

    /// <summary>Handler for the executable that is running right now.</summary>
    [SupportedOSPlatform("windows")]
    public static WindowsDefaultFileViewer ForThisApp() =>
        new(new UserClassesRegistry(), Environment.ProcessPath);

    public bool CanBecomeDefault => _appPath is not null;

    public string SystemViewerName => "File Explorer";

    /// <summary>
    /// Quoting both the path and %1 keeps paths with spaces as a single argument.
    /// </summary>
    internal string? FolderCommand => _appPath is null ? null : $"\"{_appPath}\" \"%1\"";
    internal string? OpenerCommand => _appPath is null ? null : $"\"{_appPath}\"";

    /// <summary>
    /// True if either folder class defaults to our verb or the File Explorer opener runs this app;
    /// a partial takeover therefore still counts.
    /// </summary>
    public bool IsDefault() =>
        FolderClasses.Any(folderClass => IsVerb(_registry.GetValue(folderClass + @"\shell", null))) ||
        IsAppCommand(_registry.GetValue(FileExplorerOpener + @"\shell\opener\command", null));

    public void MakeDefault()
    {
        if (_appPath is null)
            throw new IOException("Only TorleVan.exe itself can be the default file manager.");

        try
        {
            foreach (var folderClass in FolderClasses)
            {
                var shell = folderClass + @"\shell";
                var verb = shell + @"\" + Verb;
                var current = _registry.GetValue(shell, null);

                // Once we own the verb, the current default points to us.
                // Never make the previous-default pointer point back to the
                // same verb, which Explorer would launch forever.
                if (!string.IsNullOrEmpty(current) && !IsVerb(current))
                    _registry.SetValue(verb, PreviousDefaultValue, current);

                _registry.SetValue(verb, null, VerbText);
                _registry.SetValue(verb + @"\command", null, FolderCommand!);
                _registry.SetValue(shell, null, Verb);
            }

            // Point File Explorer's opener at the app only when it is unset or
            // already ours. Taking an existing opener would erase the
            // original command permanently.
            var opener = FileExplorerOpener + @"\shell\opener\command";
            var currentOpener = _registry.GetValue(opener, null);
            if (currentOpener is null || IsAppCommand(currentOpener))
                _registry.SetValue(opener, null, OpenerCommand!);
        }
        catch (IOException)
        {
            // A partial takeover should not leave the user's folder verb half
            // converted. Restore it before reporting that the Shell refused
            // the request.
            try { RestoreSystemDefault(); } catch (IOException) { }
            // The rollback's own failure is swallowed so the caller sees the original error.
            throw;
        }
        finally
        {
            // Runs on success and on failure alike, so Explorer rereads whatever state the
            // registry was left in.
            _registry.NotifyAssociationsChanged();
        }
    }

    public void RestoreSystemDefault()
    {
        IOException? failed = null;
        // Every step runs even after an earlier one fails, so as much as possible is undone; only
        // the first IOException is rethrown at the end.
        void Guard(Action restore)
        {
            try { restore(); }
            catch (IOException exception) { failed ??= exception; }
        }

        foreach (var folderClass in FolderClasses)
        {
            var shell = folderClass + @"\shell";
            var verb = shell + @"\" + Verb;

            Guard(() =>
            {
                if (IsVerb(_registry.GetValue(shell, null)))
                {
                    var previous = _registry.GetValue(verb, PreviousDefaultValue);
                    // Restore the remembered verb only if its command key still exists; otherwise
                    // clear the default so the shell falls back to its own, instead of naming a
                    // verb that cannot run.
                    if (string.IsNullOrEmpty(previous) || _registry.GetValue(shell + @"\" + previous + @"\command", null) is null)
                        _registry.DeleteValue(shell, null);
                    else
                        _registry.SetValue(shell, null, previous);
                }

                // The verb key is removed even when the default already points elsewhere, which
                // clears leftovers of an earlier partial takeover.
                _registry.DeleteTree(verb);
                _registry.DeleteIfEmpty(shell);
                _registry.DeleteIfEmpty(folderClass);
            });
        }

        var opener = FileExplorerOpener + @"\shell\opener\command";
        Guard(() =>
        {
            // An opener that is not ours was never written by MakeDefault and is left untouched.
            if (!IsAppCommand(_registry.GetValue(opener, null)))
                return;

            // Parent keys are removed innermost first, and each only when empty, so keys holding
            // other data survive.
            _registry.DeleteValue(opener, null);
            _registry.DeleteIfEmpty(opener);
            _registry.DeleteIfEmpty(FileExplorerOpener + @"\shell\opener");
            _registry.DeleteIfEmpty(FileExplorerOpener + @"\shell");
            _registry.DeleteIfEmpty(FileExplorerOpener);
            _registry.DeleteIfEmpty("CLSID");
        });
        _registry.NotifyAssociationsChanged();

        if (failed is not null)
            throw failed;
    }

    private static bool IsVerb(string? value) =>
        string.Equals(value, Verb, StringComparison.OrdinalIgnoreCase);

    private static bool IsFullWindowsPath(string path) =>
        (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\') ||
        path.StartsWith(@"\\", StringComparison.Ordinal);

    private static bool IsAppFile(string path) =>
        string.Equals(Path.GetFileName(path.Replace('\\', Path.DirectorySeparatorChar)),
                      "TorleVan.exe", StringComparison.OrdinalIgnoreCase);

    internal static bool IsAppCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;

        var trimmed = command.TrimStart();
        // A quoted command takes the text up to the closing quote, so "C:\Program
        // Files\TorleVan.exe" "%1" yields the full path despite its space; an unclosed quote
        // takes the rest of the string. An unquoted command stops at the first space.
        var executable = trimmed.StartsWith('\"')
            ? trimmed[1..(trimmed.IndexOf('\"', 1) is >= 0 and var quoteEnd ? quoteEnd : trimmed.Length)]
            : trimmed[..(trimmed.IndexOf(' ') is >= 0 and var space ? space : trimmed.Length)];
        return IsAppFile(executable);
    }
}

/// <summary>
/// HKEY_CURRENT_USER\Software\Classes access through the Microsoft.Win32.Registry
/// API - no reg.exe process and no command-line arguments. The boundary turns
/// security and access exceptions into IOException so the Core code can
/// report the operation without depending on BCL exception types.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class UserClassesRegistry : IUserClassesRegistry
{
    private const string Classes = @"Software\Classes";
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public string? GetValue(string key, string? name)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Classes + "\\" + key);
            // A missing key, a non-string value or a denied read all yield null, which callers
            // treat as unset.
            return k?.GetValue(name ?? "") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException
                                     or IOException)
        {
            // Reads never throw, so IsDefault and the checks in RestoreSystemDefault treat an
            // unreadable key as absent.
            return null;
        }
    }

    public void SetValue(string key, string? name, string value) => Change(() =>
    {
        // CreateSubKey creates missing parents, so a verb and its command key can be written in
        // any order.
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Classes + "\\" + key, writable: true)!;
        k.SetValue(name ?? "", value, Microsoft.Win32.RegistryValueKind.String);
    });

    public void DeleteValue(string key, string? name) => Change(() =>
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Classes + "\\" + key, writable: true);
        k?.DeleteValue(name ?? "", throwOnMissingValue: false);
    });

    public void DeleteTree(string key) => Change(() =>
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\" + key, throwOnMissingSubKey: false));

    public void DeleteIfEmpty(string key) => Change(() =>
    {
        // The key is closed before DeleteSubKey runs; the delete targets an empty key only.
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Classes + "\\" + key))
            if (k is null || k.SubKeyCount > 0 || k.ValueCount > 0) return;
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(Classes + "\\" + key, throwOnMissingSubKey: false);
    });

    /// <summary>
    /// Tells the shell that associations changed so open windows pick up the new handler without a
    /// sign-in.
    /// </summary>
    public void NotifyAssociationsChanged() => SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);

    private static void Change(Action change)
    {
        try { change(); }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Access failures become IOException so callers catch one exception type; other
            // registry errors already are IOException.
            throw new IOException(ex.Message, ex);
        }
    }
}
