/*
 * Runs the Spotlight command-line tool mdfind, limited to one folder, and streams the matching
 * paths as an async sequence. FindByName turns the search text into a filename query.
 * FindByContent turns the search words into a content query, but yields nothing when content
 * search is off or there are no words. Find launches the process and splits its output into paths.
 * It stops the helper when cancelled or when enumeration ends, and yields nothing if the process
 * cannot be started.
 */
using System.Diagnostics;
using System.Text;
using System.Linq;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Platform;

public static class MacSpotlight
{
    public static IAsyncEnumerable<string> FindByName(string folder, NameSearch search, CancellationToken cancellationToken = default) => Find(folder, Query(search), cancellationToken);

    public static IAsyncEnumerable<string> FindByContent(string folder, NameSearch search, CancellationToken cancellationToken = default)
        => search.SearchesContents && search.Words.Count > 0 ? Find(folder, ContentQuery(search), cancellationToken) : AsyncEnumerable.Empty<string>();

    private static async IAsyncEnumerable<string> Find(string folder, string query, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("/usr/bin/mdfind")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8
        };
        // NUL separators keep paths that contain newlines intact.
        start.ArgumentList.Add("-0");
        start.ArgumentList.Add("-onlyin");
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add(query);
        HelperProcess helper;
        try
        {
            helper = HelperProcess.Start(start);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException)
        {
            // A missing tool or an I/O failure at launch gives an empty sequence rather than an
            // exception.
            yield break;
        }

        using (helper)
        {
            var process = helper.Process;
            await using var registration = cancellationToken.Register(helper.Stop);
            // Stderr is drained and discarded so the child cannot stall on a full error pipe.
            _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                var buffer = new char[4096];
                var builder = new StringBuilder();
                while (true)
                {
                    var count = await process.StandardOutput.ReadAsync(buffer, cancellationToken);
                    if (count <= 0)
                        break;
                    for (var index = 0; index < count; index++)
                    {
                        // Empty segments between consecutive NULs are skipped, so no empty strings
                        // are yielded.
                        if (buffer[index] != '\0')
                        {
                            builder.Append(buffer[index]);
                        }
                        else if (builder.Length > 0)
                        {
                            yield return builder.ToString();
                            builder.Clear();
                        }
                    }
                }
                // A final path with no terminating NUL is still emitted.
                if (builder.Length > 0)
                {
                    yield return builder.ToString();
                }
            }
            finally
            {
                // The finally block also runs when the consumer stops enumerating early, so the
                // process is stopped in that case too.
                helper.Stop();
            }
        }
    }

    /// <summary>
    /// Each word becomes a case-, diacritic- and word-insensitive prefix match, and &amp;&amp;
    /// requires all of them; words foo and bar give kMDItemTextContent == "foo*"cdw &amp;&amp;
    /// kMDItemTextContent == "bar*"cdw.
    /// </summary>
    public static string ContentQuery(NameSearch search) => string.Join(" && ", search.Words.Select(word => $"kMDItemTextContent == \"{Escape(word)}*\"cdw"));

    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static string Query(NameSearch search)
    {
        var text = search.Text;
        // Text without wildcards is wrapped in * for a substring match, so report becomes
        // *report*. Text with wildcards is used as given, except that ? is widened to *, so a?b
        // becomes a*b.
        var wildcard = text.IndexOfAny(['*', '?']) >= 0;
        var pattern = new StringBuilder();
        if (!wildcard) pattern.Append('*');
        foreach (var ch in text)
        {
            if (ch == '?') pattern.Append('*');
            else if (ch is '"' or '\\') pattern.Append('\\').Append(ch);
            else pattern.Append(ch);
        }
        if (!wildcard) pattern.Append('*');
        return $"kMDItemFSName == \"{pattern}\"cd";
    }
}
