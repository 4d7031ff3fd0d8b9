using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace TorleVan.Infrastructure;

/// <summary>
/// The single-instance door: a second launch hands its folders to the first through this channel and
/// exits, so folders open in a window that already exists rather than a new one each time.
///
/// A named pipe on Windows; on Unix a unix socket, under the settings folder — named pipes there live in
/// /tmp, where any local user can squat the name and read or forge the hand-off, so the socket moves
/// beside the files it speaks of, at the owner's plain permissions. The name is the one thing both ends agree
/// on, so it is derived from the settings folder and the user: two installations in two folders keep their
/// own instances, one installation running as two users keeps theirs, and none of it needs coordination
/// beyond the name itself.
///
/// A hand-off is a JSON array of paths behind a little-endian byte count, and what comes back is one
/// confirming byte. A launch with nothing to send only asks to be raised — the same message with an
/// empty array.
///
/// What is read is bounded — the framing announces how many bytes are coming, and that count is checked
/// against a ceiling before anything is allocated. The pipe is owner-only, but confined is not the same
/// as sized, and a process of the same user should not be able to make the opening instance — the one the
/// user is looking at — allocate what it likes by announcing it.
/// </summary>
public static class InstanceChannel
{
    /// <summary>
    /// The name is fixed once per process, from the settings file's folder, so every launch of the
    /// same installation as the same user agrees on it.
    /// </summary>
    public static string DefaultName { get; } = NameFor(Path.GetDirectoryName(JsonSettingsService.DefaultFilePath));

    /// <summary>
    /// Ceiling on the announced body size, checked before the body buffer is allocated; the sender
    /// refuses to send anything larger too.
    /// </summary>
    internal const int MaxMessageBytes = 64 * 1024;
    /// <summary>
    /// Both ends cut a batch to this many paths, so a launch with more folders hands over only the
    /// first 32.
    /// </summary>
    internal const int MaxPaths = 32;

    private const byte Accepted = 1;

    internal static string NameFor(string settingsFolder)
    {
        // Sixteen hex characters of the SHA-256 of folder and user: the same pair always gives the
        // same key, and a different folder or user gives a different one.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settingsFolder + "\n" + Environment.UserName)))[..16];
        if (OperatingSystem.IsWindows()) return "TorleVan-" + key;
        // On Unix a named pipe lives in /tmp, which any local user can squat or connect inside — the
        // owner-only pipe option restricts access, not existence. Put the socket beside the settings
        // files it speaks for: the owner's directory, at the owner's plain permissions.
        var inSettings = Path.Combine(settingsFolder, "instance.sock");
        // A Unix socket path tops out at 108 bytes, and the settings folder may push it past that —
        // fall back rather than fail, keeping the per-folder, per-user derivation.
        return Path.IsPathRooted(inSettings) && Encoding.UTF8.GetByteCount(inSettings) < 100
            ? inSettings
            : Path.Combine(Path.GetFullPath(Path.GetTempPath()), "TorleVan-" + key + ".sock");
    }

    /// <summary>
    /// Serves the channel until the returned object is disposed, handing each batch above to
    /// <paramref name="received"/>.
    /// </summary>
    public static IDisposable Listen(string name, Action<IReadOnlyList<string>> received)
    {
        // Disposing the handle cancels the loop, which ends the wait for a connection.
        var stop = new CancellationTokenSource();
        _ = Task.Run(() => ListenAsync(name, received, stop.Token));
        return new Stopper(stop);
    }

    private sealed class Stopper(CancellationTokenSource stop) : IDisposable
    {
        public void Dispose() => stop.Cancel();
    }

    private static async Task ListenAsync(string name, Action<IReadOnlyList<string>> received, CancellationToken stop)
    {
        // On Unix the socket node can outlive the listener that made it and would make the next
        // bind fail — clearing it first is safe because the name carries the exact instance (this
        // user, this settings folder), so nothing else ever answers to it. Windows pipes leave
        // nothing behind to clear.
        if (!OperatingSystem.IsWindows()) TryDelete(name);
        // One server instance at a time: each connection is served, disposed, and a fresh pipe is
        // created for the next.
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException) { return; }
            try
            {
                await server.WaitForConnectionAsync(stop);
                // A connected peer that sends no data must not pin the listener forever — a
                // hung sender would otherwise block every later handoff. Bounding the read
                // keeps the channel serving.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // The five seconds covers the read, the callback and the reply together.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var paths = await ReadAsync(server, timeout.Token);
                // A null batch gets no confirming byte, so the sender sees a refusal and may retry
                // until its own timeout.
                if (paths is not null)
                {
                    // A callback escaping here would fault ListenAsync and end the channel for
                    // the rest of the process — and a handler that throws for a handoff has an
                    // answer: take it as one that arrived.
                    try { received(paths); } catch { }
                    // The confirmation goes out only after the callback has run, so a true from
                    // TrySend means the paths were handed on.
                    await server.WriteAsync(new[] { Accepted }, timeout.Token);
                    await server.FlushAsync(timeout.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Only the listener's own stop ends the loop; the five-second timeout falls to the
                // catch below and the loop continues.
                break;
            }
            // A peer that connects and vanishes, or sends something else entirely, costs this
            // handoff and nothing else — the channel passes to the next client.
            catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException) { }
            finally { await server.DisposeAsync(); }
        }
        // A listener that stops leaves no socket node behind.
        if (!OperatingSystem.IsWindows()) TryDelete(name);
    }

    /// <summary>
    /// Hands the paths to a running instance, retrying until one answers or the call gives up — a second
    /// launch can start while the first is still creating its channel, or while it is between
    /// connections. False means no instance answered.
    /// </summary>
    public static bool TrySend(string name, IReadOnlyList<string> paths, TimeSpan timeout)
    {
        // Paths past the limit are dropped here rather than sent, matching what the listener would
        // keep anyway.
        var message = JsonSerializer.SerializeToUtf8Bytes(paths.Take(MaxPaths).ToArray());
        // What the listener will refuse is not worth sending: the refusal costs it a connection, and
        // the sender a hand-off that would have worked.
        if (message.Length > MaxMessageBytes) return false;
        using var deadline = new CancellationTokenSource(timeout);
        while (!deadline.IsCancellationRequested)
        {
            var outcome = TrySendOnce(name, message, deadline.Token);
            // Null means the connect itself failed or timed out, which ends the attempt; false is
            // a refused or broken exchange and is retried.
            if (outcome is null) return false;
            if (outcome == true) return true;
            // A 50 ms pause between attempts; if the overall timeout falls inside it, the loop
            // ends with false.
            try { Task.Delay(50, deadline.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { break; }
        }
        return false;
    }

    private static bool? TrySendOnce(string name, byte[] message, CancellationToken cancel)
    {
        NamedPipeClientStream client;
        try
        {
            client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.ConnectAsync(cancel).GetAwaiter().GetResult();
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException or PlatformNotSupportedException or ArgumentException)
        {
            return null;
        }
        using (client)
        {
            try
            {
                // The four-byte count uses the machine's byte order, the same that
                // BitConverter.ToInt32 reads back on the listener.
                client.Write(BitConverter.GetBytes(message.Length));
                client.Write(message);
                client.Flush();
                var accepted = new byte[1];
                return client.ReadAsync(accepted, cancel).AsTask().GetAwaiter().GetResult() == 1 && accepted[0] == Accepted;
            }
            catch (Exception error) when (error is IOException or OperationCanceledException)
            {
                return false;
            }
        }
    }

    private static async Task<IReadOnlyList<string>?> ReadAsync(Stream stream, CancellationToken cancel)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancel);
        // Zero or negative counts are rejected below as well as oversized ones, since a negative
        // count could not size a buffer.
        var bytes = BitConverter.ToInt32(header);
        // Anything out of range is whoever is on the other end's business, not a valid launch — and
        // dropping it costs the handoff, not the window that is still making its way up.
        if (bytes is <= 0 or > MaxMessageBytes) return null;
        var body = new byte[bytes];
        await stream.ReadExactlyAsync(body, cancel);
        // Empty entries and entries with a NUL character are dropped; a JSON null array gives a
        // null result and so no confirmation.
        try { return JsonSerializer.Deserialize<string[]>(body)?.Where(path => !string.IsNullOrEmpty(path) && !path.Contains('\0')).Take(MaxPaths).ToList(); }
        catch (JsonException) { return null; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
