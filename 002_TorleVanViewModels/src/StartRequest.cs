using System.Text.RegularExpressions;

namespace TorleVan.ViewModels;

/// <summary>
/// What the process of this app was started with, as far as this app can make
/// of it. At most one of the two ever applies.
/// </summary>
/// <param name="Folder">
/// A folder to start TorleVan in.
/// </param>
/// <param name="HandBack">
/// A place that has to be handed back to the system shell: a <c>shell:</c> name,
/// a <c>::{GUID}</c>, a <c>search-ms:</c> URI without a place, or a drive's root.
/// </param>
public sealed partial record StartRequest(string? Folder, string? HandBack)
{
    /// <summary>A request to do nothing different, and start nowhere in particular.</summary>
    public static StartRequest None { get; } = new(null, null);

    /// <summary>What the given startup arguments mean.</summary>
    /// <remarks>
    /// <paramref name="exists"/> is asked about a name that may be a system place:
    /// one that does exist on disk is not handed back.
    /// </remarks>
    public static StartRequest From(
        IReadOnlyList<string>? args,
        Func<string, bool> isFolder,
        Func<string, bool> exists,
        bool? windows = null)
    {
        // Only the first argument is read; any others are ignored.
        if (args is not { Count: >=1, } || string.IsNullOrWhiteSpace(args[0]))
            return None;
        var arg = args[0];
        var isWindows = windows ?? OperatingSystem.IsWindows();

        // A quoted path ending in a backslash arrives with that backslash read as an
        // escape and the closing quote kept: "E:\test\" becomes E:\test". Put the
        // backslash back in place of the quote.
        if (isWindows && arg.Length > 1 && arg.EndsWith('"'))
            arg = arg[..^1].TrimEnd('\\') + "\\";

        // Not a valid path.
        if (arg.Contains('\0'))
            return None;

        if (isFolder(arg))
            return new StartRequest(Path.GetFullPath(arg), null);

        // A name that exists on disk is opened as a path, not handed to the shell.
        if (isWindows && !exists(arg) && IsSystemPlace(arg))
            return new StartRequest(null, arg);

        return None;
    }

    // The shell names, two forms: a known folder ("shell:Downloads") and a chain of
    // shell folder ids ("::{...}").
    private static bool IsSystemPlace(string arg)
        => ShellFolderIds().IsMatch(arg) || KnownFolder().IsMatch(arg)
           || IsSearchWithoutPlace(arg)
           // A drive's root, such as C:\.
           || (arg.Length is 3 && char.IsAsciiLetter(arg[0]) && arg[1] is ':' && arg[2] is '\\');

    // A search with only its search text; one that names a place, plainly or
    // percent-encoded, is not handed back.
    private static bool IsSearchWithoutPlace(string arg)
        => arg.StartsWith("search-ms:", StringComparison.OrdinalIgnoreCase) && arg.IndexOfAny(new[] { '\\', '/' }) < 0
           && !arg.Contains("location:", StringComparison.OrdinalIgnoreCase)
           && !arg.Contains("%5C", StringComparison.OrdinalIgnoreCase)
           && !arg.Contains("%2F", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each id is 36 characters of hex digits and dashes in braces, chained by backslashes; \z
    /// rejects a trailing newline that $ would allow.
    /// </summary>
    [GeneratedRegex(@"^::\{[0-9A-Fa-f-]{36}\}(\\::\{[0-9A-Fa-f-]{36}\})*\z")]
    private static partial Regex ShellFolderIds();

    /// <summary>
    /// Letters, digits and spaces only, 1 to 64 of them, so a known-folder name with a subpath is
    /// not handed back.
    /// </summary>
    [GeneratedRegex(@"^shell:[A-Za-z0-9 ]{1,64}\z", RegexOptions.IgnoreCase)]
    private static partial Regex KnownFolder();
}
