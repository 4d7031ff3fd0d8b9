using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>What an error window shows. It holds one error, or several that came while it was open, each added to the same details.</summary>
public sealed partial class ErrorViewModel : ObservableObject
{
    /// <summary>How many errors the details show; later ones are only counted.</summary>
    public const int MaxReports = 10;

    private readonly Func<string, Task> _copyText;
    private readonly string _quit;
    private readonly string _quitPast;
    private readonly Action<string>? _report;
    private string _details;
    private int _notShown;
    /// <summary>
    /// Starts at one because the constructor's report is the first error.
    /// </summary>
    private int _reports = 1;

    public ErrorViewModel(string report, string? logPath, bool appQuit, Func<string, Task> copyText, bool macWording, Action<string>? reportProblem = null)
    {
        _report = reportProblem;
        _quit = macWording ? "quit" : "close";
        _quitPast = macWording ? "quit" : "closed";
        _details = report.TrimEnd();
        _copyText = copyText;
        AppQuit = appQuit;
        LogText = logPath == null ? null : "The details are also saved in " + logPath;
    }

    /// <summary>Whether the error ended the app the last time it was open.</summary>
    public bool AppQuit { get; }
    public bool CanContinue => !AppQuit;

    public string Title => AppQuit
        ? "TorleVan " + _quitPast + " unexpectedly"
        : "TorleVan ran into a problem";

    public string Message
    {
        get
        {
            if (AppQuit) return "This happened the last time it was open. Copy the details below to report it.";
            // With exactly one error the calmer message shows; two or more give the count.
            if (_reports != 1) return $"{_reports} errors so far. It's safest to {_quit} TorleVan and open it again.";
            return "You can keep working. If something doesn't work as it should, " + _quit + " TorleVan and open it again.";
        }
    }

    public string PrivacyText => CanReport
        ? "Nothing has been sent. Report… shows the report before it goes anywhere."
        : "Nothing has been sent. Copy the details if you want to report the problem.";

    public string Details => _notShown != 0
        ? _details + Environment.NewLine + Environment.NewLine + $"({_notShown} more not shown.)"
        : _details;

    public string? LogText { get; }
    public bool HasLogText => LogText != null;
    public bool CanReport => _report != null;

    [RelayCommand]
    private void Report() => _report?.Invoke(Details);

    [ObservableProperty] public partial bool IsCopied { get; set; }

    /// <summary>Adds another error to this window; past <see cref="MaxReports"/> it is only counted.</summary>
    public void Add(string report)
    {
        _reports++;
        // Errors 2 through MaxReports are appended; from the eleventh on only _notShown grows.
        if (_reports <= MaxReports)
            _details = _details + Environment.NewLine + Environment.NewLine + "────────" + Environment.NewLine + report.TrimEnd();
        else
            _notShown++;
        // A new error makes any earlier copy incomplete, so the copied mark is cleared.
        IsCopied = false;
        // Details and Message are computed, so their change must be raised by hand.
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(Message));
    }

    [RelayCommand]
    private async Task CopyDetailsAsync()
    {
        await _copyText(Details);
        // Set only after the copy completes; a failing copy leaves it false.
        IsCopied = true;
    }

    /// <summary>The text reported for one error: the version, the system, when and where it happened, then the error itself.</summary>
    public static string BuildReport(Exception error, string? version, DateTimeOffset time, string source, string? system = null)
    {
        var lines = new[]
        {
            "TorleVan " + (AboutViewModel.ShortVersion(version) ?? "(version unknown)"),
            system ?? DescribeSystem(),
            $"{time:yyyy-MM-dd HH:mm:ss zzz} · {source}",
            "",
            error.ToString(),
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The platform, its version, the architecture and the runtime the app runs on.</summary>
    public static string DescribeSystem()
    {
        var platform = OperatingSystem.IsMacOS() ? "macOS"
                     : OperatingSystem.IsWindows() ? "Windows"
                     : "Linux";
        return $"{platform} {Environment.OSVersion.Version} · {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} · {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}";
    }
}
