namespace TorleVan.Core.Models;

/// <summary>What creating an empty file of a type means — its title, its ending, what's in it.</summary>
public sealed record NewFileType(string Name, string Extension, string Content = "")
{
    /// <summary>
    /// Text and Markdown start with no content, so the created file is zero bytes.
    /// </summary>
    public static NewFileType Text { get; } = new("Text Document", ".txt");
    public static NewFileType Markdown { get; } = new("Markdown Document", ".md");
    /// <summary>
    /// RTF needs this minimal header to open as a valid empty document; a zero-byte .rtf is not
    /// one.
    /// </summary>
    public static NewFileType RichText { get; } =
        new("Rich Text Document", ".rtf", @"{\rtf1\ansi\deff0 }");
}
