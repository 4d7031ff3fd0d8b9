namespace TorleVan.Core.Models;

/// <summary>
/// The Tags virtual folder's path convention: <c>tags:</c> followed by a <see cref="TagColor"/>
/// name, e.g. <c>tags:Red</c>.
/// </summary>
public static class TagFolders
{
    public const string Prefix = "tags:";

    /// <summary>The canonical virtual-folder path for <paramref name="color"/>.</summary>
    public static string PathFor(TagColor color) => Prefix + color;

    /// <summary>
    /// Null-safe: anything that isn't exactly <c>tags:&lt;TagColor name&gt;</c> returns false.
    /// </summary>
    public static bool TryGetColor(string? path, out TagColor color)
    {
        color = TagColor.None;
        // The prefix match is ordinal and case-sensitive, so "Tags:Red" is not a tag folder.
        if (path is null || !path.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        string name = path[Prefix.Length..];
        // TryParse also accepts numbers and comma lists such as "tags:99"; IsDefined rejects
        // undefined values, and None is never a tag folder.
        return Enum.TryParse(name, out color) && color != TagColor.None && Enum.IsDefined(color);
    }

    public static bool IsTagFolder(string? path) => TryGetColor(path, out _);
}
