using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace TorleVan.Desktop;

/// <summary>
/// Notices when the UI thread stops answering: a probe is posted to it at regular intervals, and one that runs
/// later than the threshold after it was posted is reported as a stall, with what the window was showing.
/// Switched on with TORLEVAN_WATCHDOG=1; TORLEVAN_WATCHDOG_MS sets the threshold.
/// </summary>
public sealed class UiThreadWatchdog : IDisposable
{
    /// <summary>One stall: when the probe was posted, how long the UI thread kept it waiting, and the screen.</summary>
    public sealed record Stall(DateTimeOffset At, TimeSpan Blocked, string? Screen);

    private static readonly TimeSpan DefaultThreshold = TimeSpan.FromMilliseconds(1000);

    private readonly Action<Action> _post;
    private readonly Func<string?> _describe;
    private readonly TimeSpan _threshold;
    private readonly Timer _timer;
    private int _probing;
    private volatile bool _disposed;

    public UiThreadWatchdog(Action<Action> post, Func<string?> describe, TimeSpan threshold)
    {
        _post = post;
        _describe = describe;
        _threshold = threshold;
        var interval = TimeSpan.FromTicks(Math.Max(threshold.Ticks / 2, TimeSpan.TicksPerMillisecond * 50));
        _timer = new Timer(_ => Probe(), null, interval, interval);
    }

    /// <summary>Raised on the UI thread once a stalled probe has run.</summary>
    public event Action<Stall>? Stalled;

    public static bool IsWanted(Func<string, string?> variable) => variable("TORLEVAN_WATCHDOG") is "1" or "true";

    public static TimeSpan ThresholdFrom(Func<string, string?> variable) =>
        int.TryParse(variable("TORLEVAN_WATCHDOG_MS"), NumberStyles.None, CultureInfo.InvariantCulture, out var ms) && ms > 0
            ? TimeSpan.FromMilliseconds(ms)
            : DefaultThreshold;

    /// <summary>One line for the error log.</summary>
    public static string Describe(Stall stall) =>
        $"UI thread stalled for {(long)stall.Blocked.TotalMilliseconds} ms from {stall.At:O}" +
        (stall.Screen is { } screen ? $" ({screen})" : "");

    private void Probe()
    {
        // One probe at a time: while the thread is blocked, the waiting probe measures the whole stall.
        if (_disposed || Interlocked.Exchange(ref _probing, 1) == 1) return;
        var at = DateTimeOffset.Now;
        var posted = Stopwatch.GetTimestamp();
        _post(() =>
        {
            var blocked = Stopwatch.GetElapsedTime(posted);
            if (!_disposed && blocked >= _threshold) Stalled?.Invoke(new Stall(at, blocked, _describe()));
            Volatile.Write(ref _probing, 0);
        });
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
    }
}
