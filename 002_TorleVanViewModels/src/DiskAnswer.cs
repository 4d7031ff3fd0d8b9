namespace TorleVan.ViewModels;

/// <summary>Gets an answer out of a disk read that can hang. The work runs at most once at a time. A request made while an earlier one is still stuck waits behind it, so a wedged disk builds up one waiting call instead of a pile of them. When the earlier one finally returns, only the latest request still runs its work.</summary>
public sealed class DiskAnswer<T>(T unknown, TimeSpan keep, Func<long>? now = null)
{
    private readonly Func<long> _now = now ?? (() => Environment.TickCount64);
    private string? _key;
    private Task<T>? _work;
    private long _answeredAt;
    /// <summary>Which request is the latest. A waiting request that no longer is hands back <c>unknown</c> without running its work.</summary>
    private int _latest;
    private (string Key, T Answer)? _last;

    /// <summary>Hands back what's known now: the answer for this key, or <c>unknown</c> while it's still on its way. Never the past answer of another key.</summary>
    public T Peek(string key, Func<T>? work)
    {
        var answer = Start(key, work);
        if (answer.IsCompletedSuccessfully)
        {
            var found = answer.Result;
            _last = (key, found);
            return found;
        }
        // Falls back only to a remembered answer for this same key, never another key's.
        return _last is (var known, var remembered) && known == key ? remembered : unknown;
    }

    /// <summary>Hands back an answer now, waiting at most <c>wait</c> for it. <c>fresh</c> tells whether this request's answer arrived in time. Otherwise it hands back the last answer for this key, or <c>unknown</c>.</summary>
    public T Decide(string key, Func<T>? work, TimeSpan wait, out bool fresh)
    {
        fresh = false;
        var answer = Start(key, work);
        try
        {
            // Checking IsCompleted first avoids blocking when the answer is already there; a zero
            // wait then only polls.
            if (answer.IsCompleted || answer.Wait(wait))
            {
                var found = answer.Result;
                _last = (key, found);
                fresh = true;
                return found;
            }
        }
        catch (AggregateException)
        {
            // A failed work surfaces here as AggregateException and is treated as no answer,
            // leaving fresh false.
            return unknown;
        }
        return _last is (var known, var remembered) && known == key ? remembered : unknown;
    }

    /// <summary>Hands back the answer to settle on once it arrives.</summary>
    public Task<T> GetAsync(string key, Func<T>? work) => Start(key, work);

    /// <summary>Lets the past go: the next request runs its work again, and a request still waiting no longer does.</summary>
    public void Forget() { _key = null; _last = null; Interlocked.Increment(ref _latest); }

    /// <summary>Runs <c>work</c> unless the same key's answer is still in flight or came back less than <c>keep</c> ago. While an earlier answer is still in flight, the new work waits for it.</summary>
    private Task<T> Start(string key, Func<T>? work)
    {
        // Reuses the running or recent task only for the same key: a finished answer is kept while
        // under keep milliseconds old, so with keep at 2 s a read at 1.5 s reuses it and one at
        // 2.5 s starts new work.
        if (_work != null && _key == key && !(_work.IsCompleted && _now() - Interlocked.Read(ref _answeredAt) > keep.TotalMilliseconds)) return _work;
        var past = _work;
        // Each new request takes a fresh number; a waiting continuation compares against it so
        // only the newest waiter runs its work.
        var mine = Interlocked.Increment(ref _latest);
        _key = key;
        // The answer is stamped as it comes back, on the disk's thread.
        _work = past is not { IsCompleted: false }
            ? Task.Run(Answer)
            : past.ContinueWith(
                _ => Volatile.Read(ref _latest) == mine ? Answer() : unknown,
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        return _work;

        T Answer()
        {
            // The stamp is written even when work throws, so a failure also starts the keep
            // period.
            try { return work!(); }
            finally { Interlocked.Exchange(ref _answeredAt, _now()); }
        }
    }
}
