using System;
using System.Collections.Generic;
using System.Threading;

namespace TorleVan.Core.Models;

/// <summary>
/// Thrown when a user cancels an operation before it finishes.
/// Carries pairs already finished.
/// </summary>
public sealed class FileOperationCanceledException(
    IReadOnlyList<(string Source, string Target)> completed,
    CancellationToken token)
    : OperationCanceledException("The operation was cancelled.", token)
{
    /// <summary>
    /// Pairs finished before cancellation, so callers can report or undo them; the message and
    /// token pass to the base exception.
    /// </summary>
    public IReadOnlyList<(string Source, string Target)> Completed { get; } = completed;

    /// <summary>
    /// The path of an item left behind when the operation was cancelled.
    /// </summary>
    public string? LeftBehind { get; init; }
}
