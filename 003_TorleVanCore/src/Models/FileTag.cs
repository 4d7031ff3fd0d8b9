/*
 * Builds file tags whose color is either given directly or read from the tag's name, with no color
 * when the name matches none.
 */
namespace TorleVan.Core.Models;

public sealed record FileTag(string Name, TagColor Color = TagColor.None)
{
    public static IReadOnlyList<TagColor> Colors { get; } =
        [TagColor.Red, TagColor.Orange, TagColor.Yellow, TagColor.Green, TagColor.Blue, TagColor.Purple, TagColor.Gray];

    public static FileTag For(TagColor color) => new(color.ToString(), color);

    public static FileTag FromName(string name)
    {
        // Grey is accepted as Gray, and the tag keeps the spelling it was given.
        if (string.Equals(name, "Grey", StringComparison.OrdinalIgnoreCase))
            return new FileTag(name, TagColor.Gray);

        // Enum.TryParse also accepts numbers such as "3", so numeric names and undefined values
        // are refused here.
        if (Enum.TryParse<TagColor>(name, ignoreCase: true, out var color)
            && color is not TagColor.None
            && Enum.IsDefined(color)
            && !int.TryParse(name, out _))
            return new FileTag(name, color);

        return new FileTag(name);
    }
}
