using Avalonia;
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using TorleVan.Desktop.Services;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.Platform;
using TorleVan.ViewModels;

namespace TorleVan.Desktop;

/// <summary>Entry point: the <see cref="Program.BuildAvaloniaApp"/> setup the Avalonia build
/// task needs, and the single-instance routing that sends a repeat invocation to the
/// already-running copy.</summary>
internal sealed class Program
{
    // The argument that restores the system's default file viewer. It is matched exactly, so it
    // is never confused with an ordinary file-open launch.
    internal const string RestoreFileExplorerSwitch = "--restore-file-explorer";

    // `AllowSetForegroundWindow`'s grantee: -1 means "any process" (winuser.h's `ASFW_ANY`).
    private const int AnyProcess = -1;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int processId);

    // The thread `Main` runs on — i.e. Avalonia's UI thread. `AppDomain.UnhandledException` reports an
    // exception from any thread, so the log records which kind of thread crashed.
    private static readonly int MainThreadId = Environment.CurrentManagedThreadId;

    /// <summary>This installation's crash log.</summary>
    internal static ErrorLog ErrorLog { get; } = new(ErrorLog.DefaultFilePath);

    [STAThread]
    public static void Main(string[] args)
    {
        // Wired before any Avalonia setup, so even a crash before the UI starts lands in the log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject can be a non-Exception object thrown from other runtimes, and such a
            // crash is not logged.
            if (e.ExceptionObject is Exception exception)
                ErrorReporter.LogFatal(ErrorLog, exception,
                    Environment.CurrentManagedThreadId == MainThreadId ? "main thread" : "background thread");
        };

        if (RestoredFileExplorer(args) || HandedOver(args))
            return;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Carries out the restore of the system's default file viewer when the process was started
    // with exactly the restore switch, on Windows.
    private static bool RestoredFileExplorer(string[] args)
    {
        // The list pattern matches only a one-element array equal to the switch, so the switch
        // together with any other argument falls through to a normal start. Once it matches on
        // Windows, this returns true even when the restore fails, so no UI starts.
        if (args is not [RestoreFileExplorerSwitch] || !OperatingSystem.IsWindows())
            return false;

        try { WindowsDefaultFileViewer.ForThisApp().RestoreSystemDefault(); }
        // An unreadable registry value leaves the existing default in place.
        catch (IOException) { }

        return true;
    }

    /// <summary>The single-instance lock this process holds for its whole run (<c>null</c> when
    /// another copy already holds it).</summary>
    internal static IDisposable? InstanceLock { get; private set; }

    /// <summary>
    /// The decoded start-up request, read by the primary instance once its window comes up.
    /// </summary>
    internal static StartRequest Start { get; private set; } = StartRequest.None;

    /// <returns>
    /// <see langword="true"/> when the invoked target was handed to its shell handler or to an
    /// already-running TorleVan; <c>Main</c> then returns without starting the UI.
    /// </returns>
    private static bool HandedOver(string[] args)
    {
        Start = StartRequest.From(args,
            Directory.Exists,
            path => File.Exists(path) || Directory.Exists(path));

        // HandBack goes only to the shell, and only on Windows. On other systems the request stays
        // in Start and goes on to the lock check.
        if (Start.HandBack is { } handBack && OperatingSystem.IsWindows())
        {
            try
            {
                // A plain shell "open" of the target.
                Process.Start(new ProcessStartInfo(handBack) { UseShellExecute = true, Verb = "open" })?.Dispose();
                return true;
            }
            // No application is associated with the target: continue as an ordinary start.
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // Clearing the request keeps the primary window from trying again on a target with
                // no handler.
                Start = StartRequest.None;
            }
        }

        // The property holds the lock for the whole process, so it is never released before exit.
        InstanceLock = TorleVan.Infrastructure.InstanceLock.TryAcquire(TorleVan.Infrastructure.InstanceLock.DefaultFilePath);
        // A null lock means another copy holds it. On macOS that case still starts the UI instead
        // of going through the channel, so the result of handing over never stops a start there.
        if (InstanceLock is not null || OperatingSystem.IsMacOS())
            return false;

        // Lets the running copy bring its window to the front.
        if (OperatingSystem.IsWindows())
            AllowSetForegroundWindow(AnyProcess);

        IReadOnlyList<string> folders;
        if (Start.Folder is { } requestedFolder)
            folders = [requestedFolder];
        else
            folders = [];

        // With no folder requested the list is empty, and the running copy is still contacted. If
        // it doesn't answer within three seconds TrySend's result comes back false, and this
        // process starts its own UI without the lock.
        return InstanceChannel.TrySend(
            InstanceChannel.DefaultName,
            folders,
            TimeSpan.FromSeconds(3));
    }

    // Avalonia initialization
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = true })
            // Without an xdg-desktop-portal, Avalonia's portal storage provider never answers, and every
            // path it is asked for (Copy, Cut, a drag) waits forever; GTK's, or the managed one, answers.
            .With(new X11PlatformOptions { UseDBusFilePicker = false })
            .WithInterFont()
            .LogToTrace();
}
