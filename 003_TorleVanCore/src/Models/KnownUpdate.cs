namespace TorleVan.Core.Models;

/// <summary>
/// An <see cref="UpdateInfo"/> remembered between checks.
/// </summary>
/// <remarks>
/// Versions, addresses and dates are kept as their text form.
/// </remarks>
public sealed record KnownUpdate(
    string Version,
    string ReleaseNotes,
    string Download,
    string? MinimumVersion,
    DateOnly? RequiredBy)
{
    /// <summary>
    /// Stores the version and both addresses as text, so ToUpdateInfo can read them back;
    /// RequiredBy is a DateOnly and is kept as it is.
    /// </summary>
    public static KnownUpdate From(UpdateInfo update) =>
        new(update.Version.ToString(),
            update.ReleaseNotes.AbsoluteUri,
            update.Download.AbsoluteUri,
            update.MinimumVersion?.ToString(),
            update.RequiredBy);

    /// <returns>The <see cref="UpdateInfo"/> it holds, or <see langword="null"/> when a field is not
    /// the text a version or an address takes.</returns>
    public UpdateInfo? ToUpdateInfo()
    {
        // A stored value that no longer parses makes the whole entry unusable, so the caller gets
        // null rather than a half-filled update.
        if (!System.Version.TryParse(Version, out var version) ||
            !Uri.TryCreate(ReleaseNotes, UriKind.Absolute, out var releaseNotes) ||
            !Uri.TryCreate(Download, UriKind.Absolute, out var download))
        {
            return null;
        }

        // A missing or unreadable minimum version only drops that field; the rest of the update is
        // still returned.
        return new UpdateInfo(version, releaseNotes, download,
                              System.Version.TryParse(MinimumVersion, out var minimum) ? minimum : null,
                              RequiredBy);
    }
}
