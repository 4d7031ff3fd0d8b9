using System.Collections.Generic;

namespace TorleVan.Core.Models;

/// <summary>
/// Thrown when a file operation fails, carrying what already happened.
/// </summary>
public sealed class FileOperationFailedException : System.IO.IOException
{
    public FileOperationFailedException(string message, IReadOnlyList<(string Source, string Target)> completed, System.Exception inner)
        : base(message, inner)
    {
        Completed = completed;
    }

    /// <summary>
    /// The source and target of each item done before the failure.
    /// </summary>
    public IReadOnlyList<(string Source, string Target)> Completed { get; }

    /// <summary>
    /// Paths only partly moved when the failure struck, kept apart from completed pairs.
    /// </summary>
    public IReadOnlyList<string> PartlyMoved { get; init; } = [];
}
