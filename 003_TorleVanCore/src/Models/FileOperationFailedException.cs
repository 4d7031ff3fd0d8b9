using System.Collections.Generic;

namespace TorleVan.Core.Models;

/// <summary>
/// Thrown when a file operation fails, carrying what already happened.
/// </summary>
public sealed class FileOperationFailedException : System.IO.IOException
{
    /// <summary>
    /// Always empty here, since no constructor sets it.
    /// </summary>
    public IReadOnlyList<(string Source, string Target)> Completed { get; } = [];

    /// <summary>
    /// Paths only partly moved when the failure struck, kept apart from completed pairs.
    /// </summary>
    public IReadOnlyList<string> PartlyMoved { get; init; } = [];
}
