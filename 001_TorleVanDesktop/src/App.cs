using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Desktop.Services;
using TorleVan.Desktop.Views;
using TorleVan.Desktop.Platform.MacOS;
using TorleVan.Infrastructure;
using TorleVan.ViewModels;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace TorleVan.Desktop;

/// <summary>
/// The desktop application, and its composition root.
/// </summary>
public partial class App : Application
{
    private static readonly Version CurrentVersion = UpdateViewModel.ParseVersion(
        typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    private IServiceProvider? _services;
    private SystemAccent? _accent;
    private IClassicDesktopStyleApplicationLifetime? _desktop;

    /// <summary>
    /// Has the main window already closed? The lifetime still hands it out as its <c>MainWindow</c> afterwards.
    /// </summary>
    private bool _mainWindowClosed;

    /// <summary>
    /// True while a window scheduled by <see cref="OpenWindowIfNoneIsOpen"/> has not yet appeared.
    /// </summary>
    private bool _openingWindow;

    /// <summary>
    /// The window opened at start; see <see cref="UntouchedStartWindow"/>.
    /// </summary>
    private MainWindow? _startWindow;

    /// <summary>
    /// When the application started; see <see cref="StartWindowReplaceable"/>.
    /// </summary>
    private System.Diagnostics.Stopwatch? _startedAt;

    /// <summary>
    /// How long after start a window that nothing has been done with yet may be taken over instead of opening another.
    /// </summary>
    private static readonly System.TimeSpan StartWindowReplaceable = System.TimeSpan.FromSeconds(10);

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // macOS attaches the menu to the application rather than to each window.
        if (OperatingSystem.IsMacOS()) { NativeMenu.SetMenu(this, CreateMacAppMenu()); }
    }

    [SupportedOSPlatform("macos")]
    private NativeMenu CreateMacAppMenu() => MacAppMenu.Create(this,
        showAbout: () => _services?.GetRequiredService<IDialogService>().ShowAbout(),
        showFullDiskAccess: () => _services?.GetRequiredService<IDialogService>().ShowFullDiskAccess(),
        checkForUpdates: () => _services?.GetRequiredService<IDialogService>().ShowUpdates(),
        showSettings: () => _services?.GetRequiredService<IDialogService>().ShowSettings(),
        defaultFileViewer: () => _services?.GetRequiredService<DefaultFileViewerViewModel>(),
        appWide: new AppWideMenu(
            newWindow: NewWindowFromMenu,
            editTarget: () => MacAppMenu.EditTargetNow(null),
            keyWindow: () => _desktop?.Windows.FirstOrDefault(w => w.IsActive),
            session: () => _services?.GetRequiredService<WindowSession>(),
            frontTabs: () => (ActiveWindow as MainWindow)?.Tabs,
            help: () => _services is null ? null : HelpWithoutWindow()));

    internal DefaultFileViewerViewModel? DefaultFileViewer =>
        _services?.GetRequiredService<DefaultFileViewerViewModel>();

    /// <summary>
    /// Reports stalls of the UI thread; null unless asked for through the environment.
    /// </summary>
    internal static UiThreadWatchdog? Watchdog { get; private set; }

    private void StartWatchdog(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (!UiThreadWatchdog.IsWanted(Environment.GetEnvironmentVariable)) { return; }
        // Send priority puts the probe ahead of other queued work. The time until it runs then
        // reflects the thread being blocked, not the queue being long.
        Action<Action> post = action => Avalonia.Threading.Dispatcher.UIThread.Post(action, Avalonia.Threading.DispatcherPriority.Send);
        Watchdog = new UiThreadWatchdog(
            post,
            () => DescribeUiThread(ActiveWindow),
            UiThreadWatchdog.ThresholdFrom(Environment.GetEnvironmentVariable));
        // Into the process's error log.
        Watchdog.Stalled += stall => Program.ErrorLog.Write(UiThreadWatchdog.Describe(stall));
        // The watchdog is disposed when the application exits; it is not disposed when a single
        // window closes.
        desktop.Exit += (_, _) => Watchdog?.Dispose();
    }

    /// <summary>
    /// Which screen this window is showing, for labelling a stall: its preview when one is open, else the folder.
    /// </summary>
    private static string? DescribeUiThread(Window? window)
    {
        // A window without a main view model is labelled by its type name. With no window at all,
        // the label is null.
        if (window?.DataContext is not MainViewModel main) { return window?.GetType().Name; }
        // Names come from the file system and may hold line breaks or control characters, so they
        // are sanitized before they go into a one-line log entry.
        if (main.Preview.IsOpen && main.Preview.Item is { } item) { return $"preview of {Sanitize(item.Name)}"; }
        // Trailing separators are trimmed first, because Path.GetFileName of "/a/b/" gives "". The
        // fallback order is breadcrumb, then the last path segment, then "".
        var folder = main.Breadcrumbs.LastOrDefault()?.Name ?? Path.GetFileName(main.CurrentPath?.TrimEnd('/', '\\')) ?? "";
        return $"folder {Sanitize(folder)}";
    }

    /// <summary>
    /// A name with its line and paragraph separators and its control and format characters turned into spaces.
    /// </summary>
    internal static string Sanitize(string name) =>
        new(name.Select(c => char.GetUnicodeCategory(c) is
            System.Globalization.UnicodeCategory.LineSeparator or
            System.Globalization.UnicodeCategory.ParagraphSeparator or
            System.Globalization.UnicodeCategory.Control or
            System.Globalization.UnicodeCategory.Format
                ? ' '
                : c).ToArray());

    /// <summary>
    /// The window that is in front; else the last one, else the lifetime's <c>MainWindow</c> while it has not closed.
    /// </summary>
    private Window? ActiveWindow
    {
        get
        {
            // The window list is copied, so the lookup does not walk a collection that may change
            // while windows open or close.
            var windows = _desktop?.Windows.OfType<MainWindow>().ToList() ?? new List<MainWindow>();
            // The lifetime's MainWindow is only a last resort. It still refers to a closed window
            // after it closes, so it is skipped once that has happened.
            return windows.FirstOrDefault(w => w.IsActive) ?? windows.LastOrDefault()
                ?? (_mainWindowClosed ? null : _desktop?.MainWindow);
        }
    }

    /// <summary>
    /// Whether an update is out there, asked a moment after the window has come up; the update dialog is shown when
    /// one is found.
    /// </summary>
    private async void CheckForUpdatesInBackground()
    {
        // Only reached after a window has been opened, which needs the services, so they are set
        // by the time this runs.
        var services = _services!;
        var state = services.GetRequiredService<UpdateState>();
        var found = await UpdateViewModel.FindUpdateAtStartupAsync(
            services.GetRequiredService<IUpdateService>(), services.GetRequiredService<ISettingsService>(), state);
        if (found != null)
        {
            services.GetRequiredService<IDialogService>().ShowUpdates(found);
        }
    }

    /// <summary>
    /// The Help menu's actions for when no window is there to provide them.
    /// </summary>
    [SupportedOSPlatform("macos")]
    private AppHelp HelpWithoutWindow()
    {
        var dialogs = _services!.GetRequiredService<IDialogService>();
        var platform = _services.GetRequiredService<IPlatformService>();
        return new AppHelp(
            ReportProblem: () => dialogs.ShowReportProblem(),
            SendFeedback: () => Open(Feedback.NewIssue),
            EmailFeedback: () => Open(Feedback.EmailForThisApp()));

        // A browser or mail client that cannot be started leaves things as they were.
        void Open(Uri link)
        {
            // Only failures to start the browser or mail client are swallowed; any other exception
            // still propagates.
            try { platform.OpenWithDefaultApplication(link.AbsoluteUri); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
        }
    }

    /// <summary>
    /// A new window on the active window's folder, or the first window when none is open.
    /// </summary>
    private void NewWindowFromMenu()
    {
        // When no window is open, the one that gets scheduled stands in for the new window, so
        // returning here avoids opening two.
        if (_services is null || OpenWindowIfNoneIsOpen()) { return; }
        var window = OpenWindow((ActiveWindow?.DataContext as MainViewModel)?.CurrentPath);
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Schedules a window when none is open, once only while it has not yet appeared.
    /// </summary>
    /// <returns>True when there was no window, whether one is being opened or already has been.</returns>
    private bool OpenWindowIfNoneIsOpen()
    {
        var session = _services?.GetRequiredService<WindowSession>();
        if (session is not { HasNoWindow: true }) { return false; }
        // A window is already scheduled but has not appeared. Reporting true makes callers treat
        // the request as handled, so a second window is not opened.
        if (_openingWindow) { return true; }
        _openingWindow = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Cleared before the recheck, so a later request can schedule a window again even when
            // this one turns out not to be needed.
            _openingWindow = false;
            // A window may have been opened while this waited.
            if (_services!.GetRequiredService<WindowSession>() is not { HasNoWindow: true }) { return; }
            var window = OpenWindow((string?)null);
            window.Show();
            window.Activate();
            // The update check only runs after a window scheduled here has been shown, so the
            // update dialog has a window in front of it.
            CheckForUpdatesInBackground();
        });
        return true;
    }

    private void OpenNewWindowFromOutside()
    {
        if (_services is null) { return; }
        var window = OpenWindow((string?)null);
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Opens the folders of paths handed over from outside, or reveals the files among them.
    /// </summary>
    private async void OpenFromOutside(IEnumerable<string> paths, bool reveal)
    {
        var asked = paths.ToList();
        // Off the UI thread: asking the file system about each path can be slow on a slow disk or over a network.
        var openings = await Task.Run(() => FolderOpening.For(
            asked, reveal, Directory.Exists, p => File.Exists(p) || Directory.Exists(p)));
        // The result goes back to the UI thread, because opening and revealing touches windows.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => Open(openings));
    }

    /// <summary>
    /// The window, its tabs and the tab showing <paramref name="folder"/> — the selected tab first — if any does.
    /// </summary>
    private (MainWindow Window, WindowViewModel? Tabs, MainViewModel Tab)? WindowShowing(string folder)
    {
        var windows = _desktop?.Windows.OfType<MainWindow>() ?? Array.Empty<MainWindow>();
        foreach (var window in windows)
        {
            // A window whose tabs are not set yet cannot match any folder.
            if (window.Tabs is not { } tabs) { continue; }
            // The selected tab is preferred, so a window already showing the folder in front is
            // reused without switching its tabs.
            var tab = tabs.SelectedTab.Shows(folder) ? tabs.SelectedTab
                : tabs.Tabs.FirstOrDefault(other => other.Shows(folder));
            if (tab is not null) { return (window, tabs, tab); }
        }
        return null;
    }

    /// <summary>
    /// The window opened at start, while it is still visible with its single tab untouched and the start was recent.
    /// Null otherwise.
    /// </summary>
    private MainWindow? UntouchedStartWindow()
    {
        // Cleared before the checks, so the start window can be taken over at most once, even when
        // this returns null.
        var window = _startWindow;
        // The decision is taken once.
        _startWindow = null;
        // Without a recorded start time the elapsed time counts as the maximum, so the window is
        // never taken over.
        return window is { IsVisible: true } &&
               window.Tabs is { Tabs.Count: 1 } tabs && tabs.SelectedTab.IsUntouched &&
               (_startedAt?.Elapsed ?? System.TimeSpan.MaxValue) < StartWindowReplaceable ? window : null;
    }

    /// <summary>
    /// One window for <paramref name="tabs"/>, placed off <paramref name="anchor"/> or the active window.
    /// </summary>
    private MainWindow CreateWindow(WindowViewModel tabs, Window? anchor = null)
    {
        var window = new MainWindow { Tabs = tabs };
        var session = _services!.GetRequiredService<WindowSession>();
        // Registered before the window is shown, so the session no longer reports that no window
        // is open; this keeps OpenWindowIfNoneIsOpen from adding another.
        session.Opened(tabs);
        // Per window on macOS, bound to this window's tabs.
        if (OperatingSystem.IsMacOS())
        {
            NativeMenu.SetMenu(window, MacAppMenu.CreateWindowMenu(window, session, tabs, HelpWithoutWindow()));
        }
        window.Activated += (_, _) => _accent?.Refresh();
        // The session and the tabs are released when the window closes. If the closing window is
        // the lifetime's MainWindow, that is noted, because the lifetime keeps handing it out.
        window.Closed += (_, _) =>
        {
            session.Closed(tabs);
            tabs.OnWindowClosed();
            if (window == _desktop?.MainWindow) { _mainWindowClosed = true; }
        };
        // Same size as the window it starts from, a little offset.
        var active = anchor ?? ActiveWindow;
        if (active is not null)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Width = active.Width;
            window.Height = active.Height;
            // Each new window is offset by 30 pixels down and right from the one it starts from,
            // so windows stack instead of covering each other exactly.
            window.Position = active.Position + new PixelPoint(30, 30);
        }
        return window;
    }
}
