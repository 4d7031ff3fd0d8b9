namespace TorleVan.Core.Models;

/// <summary>An application offered for opening a file.</summary>
public sealed record ApplicationInfo(string Name, string Path, bool IsDefault)
{
    /// <summary>The application icon bytes, if any.</summary>
    public byte[]? Icon { get; init; }
}
