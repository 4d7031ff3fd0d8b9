using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using TorleVan.Desktop.Views;
using TorleVan.Infrastructure;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Services;

/// <summary>
/// Turns a crash in the app into something the app can explain - the details to say about it, a
/// window around them with a way for someone to send it on, and a record of it kept on the disk -
/// instead of the runtime quietly closing the process behind the user's back.
/// </summary>
internal sealed class ErrorReporter(
    ErrorLog log,
    Func<Window?> owner,
    Func<string, Task> copyText,
    Action quit,
    Action<string>? report = null)
{
    /// <summary>How many crashes this one process is willing to write down.</summary>
    private const int MaxLoggedPerRun = 50;

    /// <summary>The app's version, written into every report so that one can be read as being a
    /// crash in that version.</summary>
    private static readonly string? Version =
        typeof(ErrorReporter).Assembly
                             .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                             ?.InformationalVersion;

    private readonly ErrorLog _log = log;
    private readonly Func<Window?> _owner = owner;
    private readonly Action _quit = quit;
    /// <summary>
    /// Each report gets a view model that can copy its text, send it on, or quit the app.
    /// </summary>
    private readonly ErrorWindows _windows = new(
        (text, appQuit) => new ErrorViewModel(
            text, log.FilePath, appQuit, copyText, OperatingSystem.IsMacOS(), report));

    private int _logged;

    // The errors already reported from the UI thread, compared by reference, so that the same
    // error seen again as an unobserved task exception isn't logged a second time.
    private readonly ConditionalWeakTable<Exception, object?> _reported = new();

    /// <summary>Starts catching unhandled errors on the UI thread and in unobserved tasks.</summary>
    public void Install()
    {
        Dispatcher.UIThread.UnhandledException += OnUiThreadError;
        // Reports about the same error are matched by the exception object itself, not by its
        // text.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Logged unless every error in it was already reported on the UI thread.
            if (!e.Exception.InnerExceptions.All(error => _reported.TryGetValue(error, out _)))
                Log(Report(e.Exception, "unobserved task"));
            // Marking it observed keeps the runtime from treating it as fatal.
            e.SetObserved();
        };
    }

    /// <summary>Writes a crash report for an error the app cannot go on from.</summary>
    public static void LogFatal(ErrorLog log, Exception error, string source)
        => log.WriteCrash(Report(error, source));

    /// <summary>
    /// Shows the crash report the last run left behind, if there is one. Taking it removes it, so
    /// it is shown only once.
    /// </summary>
    public void ShowLastCrash()
    {
        var text = _log.TakeCrashReport();
        if (text != null) Show(_windows.ReportCrash(text));
    }

    private void OnUiThreadError(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Handled keeps the dispatcher from ending the process over this error.
        e.Handled = true;
        // Recorded before it is logged, so that the unobserved task handler sees it as already
        // reported.
        _reported.AddOrUpdate(e.Exception!, null);
        var report = Report(e.Exception!, "UI thread");
        Log(report);
        Show(_windows.Report(report));
    }

    /// <summary>Shows one report in a window, and the next one once that one is closed.</summary>
    private void Show(ErrorViewModel? error)
    {
        if (error == null) return;
        // Owned by the main window while it is visible.
        Window? seen = _owner() is { IsVisible: true } parent ? parent : null;
        try
        {
            var window = new ErrorWindow { DataContext = error };
            window.Closed += (_, _) =>
            {
                (seen as MainWindow)?.RestoreKeyboardAfterDialog();
                var next = _windows.Closed();
                // The next report is posted rather than shown inside the Closed handler, so it
                // opens after this close is done.
                Dispatcher.UIThread.Post(() => Show(next));
            };
            window.QuitRequested += (_, _) => _quit();

            if (seen != null) window.Show(seen);
            else window.Show();
        }
        catch (Exception windowError)
        {
            // Opening the window failed, so release the slot again and log what went wrong.
            _windows.Closed();
            Log(Report(windowError, "error window"));
        }
    }

    // Stops writing once MaxLoggedPerRun reports have been written in this run.
    private void Log(string report)
    {
        // The counter keeps rising past the limit, so a loop of crashes can't fill the disk;
        // Interlocked keeps the count right across threads.
        if (Interlocked.Increment(ref _logged) <= MaxLoggedPerRun) _log.Write(report);
    }

    private static string Report(Exception error, string source)
        => ErrorViewModel.BuildReport(error, Version, DateTimeOffset.Now, source);
}
