using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// Reads a cloud drive's health off its <c>fileproviderctl</c> diagnostic dump. The domain is
/// found by a line ending in the obscured folder name. When no line matches and the dump holds a
/// single domain, that domain is used.
/// </summary>
public static partial class MacCloudStatus
{
    /// <summary>
    /// Keeps the first and last characters and replaces the rest with its length in braces, so
    /// "Documents" becomes "D{7}s". Names of two characters or fewer are returned unchanged.
    /// </summary>
    public static string Obscure(string name) =>
        name.Length > 2 ? $"{name[0]}{{{name.Length - 2}}}{name[^1]}" : name;

    /// <returns>The state of the matching domain, or null when the dump names no domain or none
    /// of several matches.</returns>
    public static DomainState? Parse(string dump, string folderName)
    {
        // Color escape codes are stripped first, since they would split the keywords and numbers
        // the patterns below look for.
        var clean = AnsiCodes().Replace(dump, string.Empty);

        string? appBundleId = null;
        var bundle = ContainingBundle().Match(clean);
        if (bundle.Success) appBundleId = bundle.Groups[1].Value;

        // Splitting on header lines leaves the text before the first header as element zero, which
        // is dropped, so each remaining section holds the lines that follow one header.
        var sections = DomainHeader().Split(clean).Skip(1).ToList();
        if (sections.Count == 0) return null;

        var obscured = Obscure(folderName);
        // The folder is matched by a line ending in "/" plus the obscured name. Ordinal comparison
        // keeps the braces and digits exact.
        var section = sections.FirstOrDefault(s =>
                          s.Split('\n').Any(line => line.TrimEnd().EndsWith("/" + obscured, StringComparison.Ordinal))) ??
                      (sections.Count == 1 ? sections[0] : null);
        if (section is null) return null;

        var disconnected = Disconnected().Match(section);
        // The checks run in priority order, so a section needing authentication counts as
        // SignInRequired even when it also reports as disconnected or alive.
        var connection = Regex.IsMatch(section, @"needs-auth:\s*yes") ? CloudConnection.SignInRequired :
                         disconnected.Success ? CloudConnection.Disconnected :
                         Regex.IsMatch(section, @"\balive \(") ? CloudConnection.Connected :
                         CloudConnection.Unknown;

        var errors = 0;
        var error = Regex.Match(section, @"\berrors:\s*(\d+)");
        // Only the first errors count in the section is read. A value too large for int makes
        // int.Parse throw.
        if (error.Success) errors = int.Parse(error.Groups[1].Value);

        return new DomainState(
            connection,
            disconnected.Success ? disconnected.Groups[1].Value.Trim().TrimEnd(')').Trim() : null,
            errors,
            Regex.IsMatch(section, @"\bindexing:\s*yes"),
            appBundleId);
    }

    /// <summary>Picks the extension id that contains the provider's token, taken from the drive's
    /// kind or else from the first dash-separated part of its folder name.</summary>
    public static string? ProviderFor(RootLocation cloud, IEnumerable<string> extensionIds)
    {
        var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(cloud.FullPath));
        // Drives of an unrecognized kind fall back to the folder name's text before its first
        // dash, lowercased. A name such as "Box-Work" gives "box".
        var token = cloud.Kind switch
        {
            RootLocationKind.OneDrive or RootLocationKind.SharePoint => "onedrive",
            RootLocationKind.GoogleDrive => "google",
            _ => folder.Split('-')[0].ToLowerInvariant(),
        };
        // Matching is by substring, and the first id containing the token wins, so the order of
        // extensionIds decides between ids that share it.
        return extensionIds.FirstOrDefault(id => id.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The name of the service behind the drive.</summary>
    public static string ProviderName(RootLocation cloud) => cloud.Kind switch
    {
        RootLocationKind.OneDrive or RootLocationKind.SharePoint => "OneDrive",
        RootLocationKind.GoogleDrive => "Google Drive",
        _ => cloud.DisplayName.Split(" - ")[0],
    };

    [GeneratedRegex(@"\x1B\[[0-9;]*m")]
    private static partial Regex AnsiCodes();

    [GeneratedRegex("^domain: .*$", RegexOptions.Multiline)]
    private static partial Regex DomainHeader();

    [GeneratedRegex(@"containing bundle identifier:\s*(\S+)")]
    private static partial Regex ContainingBundle();

    [GeneratedRegex(@"disconnected:\s*([^\n]*)")]
    private static partial Regex Disconnected();

    /// <param name="AppBundleId">The containing bundle identifier named in the dump, if any.</param>
    public sealed record DomainState(
        CloudConnection Connection, string? Message, int Errors, bool IsUpdating, string? AppBundleId);
}
