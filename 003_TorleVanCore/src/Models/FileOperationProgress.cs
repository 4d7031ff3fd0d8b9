namespace TorleVan.Core.Models;

/// <summary>
/// One progress tick for a file operation: which item is in flight, how many items have
/// completed out of <c>Total</c>, and how many bytes across the whole job are done.
/// <c>BytesDone</c>/<c>BytesTotal</c> default to 0; a byte-based percentage is only meaningful
/// once <c>BytesTotal</c> is > 0 - before then only <c>Completed</c>/<c>Total</c> (item count)
/// are available.
/// </summary>
public sealed record FileOperationProgress(
    string CurrentName,
    int Completed,
    int Total,
    long BytesDone = 0,
    long BytesTotal = 0);
