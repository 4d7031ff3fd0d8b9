namespace TorleVan.ViewModels;

/// <summary>Decides which error window shows. An error that comes while a window is open is added to that window instead of opening a second one. While the open window is a crash report from the last run, later errors gather in a window of their own, which shows after the crash report closes.</summary>
public sealed class ErrorWindows(Func<string, bool, ErrorViewModel> create)
{
    /// <summary>The window that's showing.</summary>
    public ErrorViewModel? Open { get; private set; }
    /// <summary>A window for errors that came while a crash report was open.</summary>
    public ErrorViewModel? Waiting { get; private set; }

    public ErrorViewModel? Report(string report)
    {
        ErrorViewModel? added = null;
        switch (Open)
        {
            // An ordinary open window absorbs the error; nothing new is returned because nothing
            // new needs showing.
            case var o when o?.AppQuit == false: added = o; break;
            // The open window is a crash report here, so errors gather in Waiting instead.
            case not null when Waiting is not null: Waiting.Add(report); break;
            case not null: Waiting = create(report, false); break;
            // No window is open: the new one becomes Open and is returned so the caller shows it.
            default: return Open = create(report, false);
        }
        added?.Add(report);
        return null;
    }

    /// <summary>A crash from the last run. It shows now if no window is open; otherwise it shows after the open window closes.</summary>
    public ErrorViewModel? ReportCrash(string report)
    {
        var crash = create(report, true);
        // Holding only one waiting crash: a second one arriving replaces the first.
        if (Open is not null) { _waitingCrash = crash; return null; }
        return Open = crash;
    }

    /// <summary>The open window closed. The waiting crash report shows next, and the waiting errors after it.</summary>
    public ErrorViewModel? Closed()
    {
        // A waiting crash takes precedence over waiting errors, which stay queued behind it.
        if (_waitingCrash is { } crash) { Open = crash; _waitingCrash = null; return Open; }
        Open = Waiting;
        Waiting = null;
        return Open;
    }

    /// <summary>A crash report that came while another window was open.</summary>
    private ErrorViewModel? _waitingCrash;
}
