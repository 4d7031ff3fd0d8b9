using System.IO;

using TorleVan.Core.Models;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>One copy or move, from the start through to whatever ended it.</summary>
public partial class FileOperationViewModel : ViewModelBase {

    /// <summary>Under this long a copy gets no time-left guess.</summary>
    public static readonly TimeSpan EstimateAfter = TimeSpan.FromSeconds(2);

    private readonly CancellationTokenSource _cancellation;
    private readonly TimeProvider _clock;

    private long? _firstBytesAt;
    private long _firstBytes;

    public FileOperationViewModel(bool move, IReadOnlyList<string> sources, string destination, CancellationTokenSource cancellation, TimeProvider? clock = null) {
        _cancellation = cancellation;
        _clock = clock ?? TimeProvider.System;

        IsMove = move;
        Title = MakeTitle(move, sources, destination);
        Detail = MenuWording.IsFinder ? "Preparing to " + (move ? "move" : "copy") + "…" : "Calculating…";
    }

    /// <summary>Moves rather than copies.</summary>
    public bool IsMove { get; }

    /// <summary>One line saying what is going where, in the dialog's own terms.</summary>
    public string Title { get; }

    /// <summary>Where the work is up to, in plain words.</summary>
    [ObservableProperty]
    public partial string Detail { get; private set; }

    /// <summary>How far through the whole thing we are, 0 to 1.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    [NotifyPropertyChangedFor(nameof(Percent))]
    public partial double Fraction { get; private set; }

    /// <summary>Fraction as a 0–100 figure, for the bar and the window title.</summary>
    public double Percent => Fraction * 100;

    /// <summary>What the window's title bar should say, as well as the dialog's own heading.</summary>
    public string WindowTitle {
        get {
            // Outside Finder wording the title bar carries the percentage, truncated so 99.9 still
            // shows 99.
            if (!MenuWording.IsFinder)
                return $"{(int)(Fraction * 100)}% complete";
            return IsMove ? "Move" : "Copy";
        }
    }

    /// <summary>Until the first progress report comes back.</summary>
    [ObservableProperty]
    public partial bool IsIndeterminate { get; private set; } = true;

    /// <summary>Asked for and not yet finished — the backend is winding down, nothing more to do here.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool IsCancelling { get; private set; }

    /// <summary>The work is over one way or another and this is about to close.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool IsFinished { get; private set; }

    public event EventHandler? Finished;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() {
        IsCancelling = true;
        Detail = MenuWording.IsFinder ? "Stopping…" : "Cancelling…";
        // The backend is only asked to stop; Finish still has to be called to end this.
        _cancellation.Cancel();
    }

    /// <summary>
    /// Cancel is offered once and never after the work has ended; both flags notify the command.
    /// </summary>
    private bool CanCancel() => !IsCancelling && !IsFinished;

    public void Update(FileOperationProgress progress) {
        // Once cancelling or finished, late reports are dropped so they cannot overwrite the
        // "Stopping…" text or move the bar.
        if (IsFinished || IsCancelling)
            return;

        IsIndeterminate = false;

        if (progress.BytesTotal <= 0) {
            // No byte count to work from (everything was measured in items) — say what really is known.
            Fraction = progress.Total == 0 ? 0 : (double)progress.Completed / progress.Total;
            Detail = MenuWording.IsFinder
                ? $"{progress.Completed} of {progress.Total} items"
                : $"Items remaining: {progress.Total - progress.Completed}";
            return;
        }

        // Clamped because a byte count may run past the total it was given.
        Fraction = Math.Clamp((double)progress.BytesDone / progress.BytesTotal, 0, 1);

        var amounts = ByteSizeFormatter.Format(progress.BytesDone) + " of " + ByteSizeFormatter.Format(progress.BytesTotal);
        var left = EstimateTimeLeft(progress.BytesDone, progress.BytesTotal);
        Detail = left is null ? amounts
            : MenuWording.IsFinder ? amounts + " — " + left
            : amounts + " · Time remaining: " + left;
    }

    public void Finish() {
        // Only the first call raises Finished; later calls do nothing.
        if (IsFinished)
            return;

        IsFinished = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    // Judged from the bytes copied since the first report came in.
    private string? EstimateTimeLeft(long done, long total) {
        var now = _clock.GetTimestamp();

        // The first report only fixes the starting point; bytes that were done before it never
        // count toward the rate.
        if (_firstBytesAt is not { } started) {
            _firstBytesAt = now;
            _firstBytes = done;
            return null;
        }

        var elapsed = _clock.GetElapsedTime(started, now);
        var copied = done - _firstBytes;
        // No guess until two seconds have passed since that first report, or while nothing new has
        // been copied, which also keeps the division away from zero.
        if (elapsed < EstimateAfter || copied <= 0)
            return null;

        // Rate is bytes per second since the first report, so 50 MB copied in 4 s with 300 MB
        // still to go gives 300 / 12.5 = 24 seconds, read as "About 25 seconds".
        return FormatTimeLeft(TimeSpan.FromSeconds((total - done) / (copied / elapsed.TotalSeconds)));
    }

    /// <summary>A guess has no business being read out to the second, so it is rounded to something a person would say.</summary>
    public static string FormatTimeLeft(TimeSpan left) {
        // Ceiling then a floor of 1 keeps a sub-second remainder from reading as zero, so 0.2 s
        // becomes 1 and then "About 5 seconds".
        var seconds = Math.Max(1, (int)Math.Ceiling(left.TotalSeconds));

        if (seconds < 60) {
            // Up to 5 seconds always reads 5; above that it goes up to the next multiple of five,
            // so 41 becomes 45 and 56 becomes 60, which reads as a minute.
            var rounded = seconds <= 5 ? 5 : (int)Math.Ceiling(seconds / 5.0) * 5;
            return rounded < 60 ? $"About {rounded} seconds" : "About a minute";
        }

        // From a minute up, whole minutes with halves rounded up, so 89 seconds gives 1 and reads
        // "About a minute", while 90 seconds gives 2.
        var minutes = (int)Math.Round(left.TotalMinutes, MidpointRounding.AwayFromZero);
        if (minutes < 60)
            return minutes > 1 ? $"About {minutes} minutes" : "About a minute";

        // 59.5 minutes or more lands here and rounds to at least one hour.
        var hours = (int)Math.Round(left.TotalHours, MidpointRounding.AwayFromZero);
        return hours > 1 ? $"About {hours} hours" : "About an hour";
    }

    /// <summary>The dialog's heading, such as Moving "report" to "Documents".</summary>
    private static string MakeTitle(bool move, IReadOnlyList<string> sources, string destination) {
        var verb = move ? "Moving" : "Copying";
        var what = sources.Count == 1 ? MenuWording.IsFinder ? Quote(NameOf(sources[0])) : "1 item" : $"{sources.Count} items";
        var to = NameOf(destination);

        if (MenuWording.IsFinder)
            return $"{verb} {what} to {Quote(to)}";

        var from = sources
            .Select(source => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The source folder is named only when every source shares one parent, compared without
        // regard to case.
        return from is [{ } single] ? $"{verb} {what} from {NameOf(single)} to {to}" : $"{verb} {what} to {to}";
    }

    private static string NameOf(string path) {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        // A root path such as a drive has no file name, so the path itself is shown.
        return name.Length > 0 ? name : path;
    }

    private static string Quote(string name)
        => MenuWording.IsFinder ? "“" + name + "”" : "\"" + name + "\"";
}
