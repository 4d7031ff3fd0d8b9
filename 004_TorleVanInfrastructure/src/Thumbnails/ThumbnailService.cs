using TorleVan.Core.Abstractions;
using TorleVan.Infrastructure.Previews;

namespace TorleVan.Infrastructure.Thumbnails;

/// <summary>Picks the right renderer for a file and caches the result.</summary>
public sealed class ThumbnailService : IThumbnailService, IDisposable
{
    private const int MaxCacheEntries = 2000;

    private readonly IThumbnailGenerator? _system;
    /// <summary>
    /// The key includes the write time, so an edited file misses and renders afresh. Null results
    /// are cached too, so a failure is not retried until the file changes or the cache is cleared.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string, DateTime, int), byte[]?>
        _cache = new();

    // Decoding triggers I/O and can be expensive; bound it so a folder with
    // hundreds of large photos cannot exhaust the machine.
    private readonly SemaphoreSlim _throttle = new(4, 4);

    internal ThumbnailService(IThumbnailGenerator? system) => _system = system;

    /// <summary>
    /// The shell's generator on Windows; elsewhere only images and PDFs get thumbnails.
    /// </summary>
    public static ThumbnailService ForThisSystem() =>
        new(OperatingSystem.IsWindows() ? new ShellThumbnailGenerator() : null);

    public void Dispose() => (_system as IDisposable)?.Dispose();

    public Task<byte[]?> GetThumbnailAsync(
        string path, int size, CancellationToken cancellationToken = default) =>
        Task.Run(
            () => GetInBackgroundAsync(path, size, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Runs off the caller's thread: File.GetLastWriteTimeUtc is a blocking
    /// disk metadata read, so it must not block async callers.
    /// </summary>
    private async Task<byte[]?> GetInBackgroundAsync(
        string path, int size, CancellationToken cancellationToken)
    {
        DateTime modified;
        try { modified = File.GetLastWriteTimeUtc(path); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        { return null; }
        var key = (path, modified, size);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        var image = await CreateAsync(path, size, cancellationToken);
        // Cleared wholesale, not trimmed. The check runs before adding, so 2001 entries plus one
        // insert leaves a cache of one.
        if (_cache.Count > MaxCacheEntries) _cache.Clear();
        _cache[key] = image;
        return image;
    }

    private async Task<byte[]?> CreateAsync(
        string path, int size, CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Cancellation is rethrown so it never lands in the cache as null. Every other failure
        // except out-of-memory becomes null.
        try
        {
            if (ImageThumbnailGenerator.CanCreate(extension))
                return await ThrottledAsync(
                    () => Task.Run(() => ImageThumbnailGenerator.Create(path, size), cancellationToken),
                    cancellationToken);

            if (extension == ".pdf"
                && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()))
                return await ThrottledAsync(
                    () => PdfPreviewProvider.RenderFirstPageAsync(
                        path, size, cancellationToken),
                    cancellationToken);

            // Everything else goes to the system generator unthrottled. Without one, the result is
            // null.
            return _system is null
                ? null
                : await _system.CreateAsync(path, size, cancellationToken);
        }
        catch (OperationCanceledException)
        { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return null; }
    }

    private async Task<byte[]?> ThrottledAsync(
        Func<Task<byte[]?>> render, CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the try, so no Release is made for a slot never taken.
        await _throttle.WaitAsync(cancellationToken);
        try { return await render(); }
        finally { _throttle.Release(); }
    }
}
