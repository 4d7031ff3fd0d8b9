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
using TorleVan.Infrastructure.Ai;
using TorleVan.Infrastructure.Ai.Context;
using TorleVan.Infrastructure.Ai.Keys;
using TorleVan.Infrastructure.FileSystem;
using TorleVan.Infrastructure.Platform;
using TorleVan.Infrastructure.Previews;
using TorleVan.Infrastructure.Tags;
using TorleVan.Infrastructure.Thumbnails;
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

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) Start(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The services, the accent and theme, the instance channel and the first windows, in <paramref name="desktop"/>.</summary>
    internal void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _desktop = desktop;
        _startedAt = System.Diagnostics.Stopwatch.StartNew();
        _services = CreateServices();
        var dialogs = _services.GetRequiredService<IDialogService>();
        var errors = new ErrorReporter(Program.ErrorLog, () => ActiveWindow, CopyText, () => desktop.Shutdown(),
            details => dialogs.ShowReportProblem(details));
        errors.Install();

        // A colour given through TORLEVAN_ACCENT wins; else the system's, where the selection follows it.
        IAccentSource? accent = FixedAccent.FromEnvironment(Environment.GetEnvironmentVariable);
        if (accent is null && PlatformUi.SelectionFollowsSystemAccent && PlatformSettings is { } platformSettings)
            accent = new PlatformAccent(platformSettings);
        _accent = new SystemAccent(Resources, accent, PlatformUi.FocusRingInAccent);
        _accent.Start();

        var settings = _services.GetRequiredService<ISettingsService>();
        _services.GetRequiredService<IThemeService>().Apply(settings.Load().Theme);

        var session = _services.GetRequiredService<WindowSession>();
        session.IsFirstInstance = Program.InstanceLock is not null;
        desktop.ShutdownMode = AppLifetimeRules.ShutdownModeFor(session);
        // A quit, from the Quit menu or the desktop, saves every window it closes. Its posted end runs only when the
        // shutdown is cancelled, such as by a window that would not close; a finished one drops it with the dispatcher.
        desktop.ShutdownRequested += (_, _) =>
        {
            session.BeginQuit();
            Avalonia.Threading.Dispatcher.UIThread.Post(session.EndQuit);
        };
        // Only the copy holding the instance lock listens: a second launch hands its folder over to it.
        if (Program.InstanceLock is not null)
        {
            var channel = InstanceChannel.Listen(InstanceChannel.DefaultName, paths =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (paths.Count == 0) OpenNewWindowFromOutside();
                    else OpenFromOutside(paths, reveal: false);
                }));
            desktop.Exit += (_, _) => channel.Dispose();
        }
        if (OperatingSystem.IsMacOS()) InstallMacHooks();

        OpenFirstWindows(session);
        // macOS keeps running with no window; clicking the Dock icon then asks for one.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
            activatable.Activated += (_, e) => { if (AppLifetimeRules.OpensWindowOn(e.Kind, session)) OpenWindowIfNoneIsOpen(); };

        StartWatchdog(desktop);
        Avalonia.Threading.Dispatcher.UIThread.Post(CheckForUpdatesInBackground, Avalonia.Threading.DispatcherPriority.Background);
        errors.ShowLastCrash();
        if (WelcomeViewModel.ShouldShowAtStartup(settings.Load(), IsSelfTest) &&
            (ActiveWindow as MainWindow)?.Tabs?.SelectedTab is { } tab)
            dialogs.ShowWelcome(tab);
        else if (FullDiskAccessViewModel.ShouldAskAtStartup(_services.GetRequiredService<IPlatformService>(), settings))
            dialogs.ShowFullDiskAccess();
    }

    /// <summary>Control+Tab and Command+N before AppKit spends them, the reveal events of Finder and Launch Services, and the app menu kept first.</summary>
    [SupportedOSPlatform("macos")]
    private void InstallMacHooks()
    {
        MacControlTab.Install(shift =>
        {
            if (_desktop?.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsActive)?.Tabs is not { } tabs) return false;
            (shift ? tabs.SelectPreviousTabCommand : tabs.SelectNextTabCommand).Execute(null);
            return true;
        }, OpenWindowIfNoneIsOpen);
        MacRevealEvent.Install(paths => Avalonia.Threading.Dispatcher.UIThread.Post(() => OpenFromOutside(paths, reveal: true)));
        MacAppMenu.KeepAppMenuFirstAfterEveryWindow();
    }

    /// <summary>Is the program driven by a test script rather than a person?</summary>
    private static bool IsSelfTest => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORLEVAN_INPUT_SCRIPT"));

    /// <summary>The windows saved from last time, when the settings reopen them; else one on the folder asked for, or home.</summary>
    private void OpenFirstWindows(WindowSession session)
    {
        var folder = Program.Start.Folder;
        var reopened = session.Reopen(CreateTab);
        if (reopened.Count == 0)
        {
            var window = OpenWindow(folder);
            _startWindow = window;
            _desktop!.MainWindow = window;
            window.Show();
            return;
        }
        foreach (var tabs in reopened)
        {
            var window = CreateWindow(tabs);
            _desktop!.MainWindow ??= window;
            window.Show();
        }
        if (folder is not null) Open(FolderOpening.For([folder], false, Directory.Exists, Directory.Exists));
    }

    private MainViewModel CreateTab() => _services!.GetRequiredService<MainViewModel>();

    /// <summary>A window, not yet shown, on <paramref name="folder"/> (home when null).</summary>
    internal MainWindow OpenWindow(string? folder) => CreateWindow(new WindowViewModel(CreateTab, folder));

    /// <summary>A window, not yet shown, around <paramref name="tab"/>, such as one torn off another window.</summary>
    internal MainWindow OpenWindow(MainViewModel tab) => CreateWindow(new WindowViewModel(CreateTab, tab));

    /// <summary>
    /// Shows each folder: in the window already showing it, else in the untouched start window, else in a
    /// new window; the items to select are selected there.
    /// </summary>
    private void Open(IReadOnlyList<FolderOpening> openings)
    {
        if (_services is null) return;
        foreach (var opening in openings)
        {
            MainWindow window;
            if (WindowShowing(opening.Folder) is { } showing)
            {
                window = showing.Window;
                if (showing.Tabs is { } tabs) tabs.SelectedTab = showing.Tab;
                showing.Tab.ShowFromOutside(opening.Folder, opening.Select);
            }
            else if (UntouchedStartWindow() is { Tabs.SelectedTab: { } tab } start)
            {
                window = start;
                tab.ShowFromOutside(opening.Folder, opening.Select);
            }
            else
            {
                window = CreateWindow(new WindowViewModel(CreateTab, opening.Folder, opening.Select));
                window.Show();
            }
            window.Activate();
        }
    }

    private Task CopyText(string text) => _services?.GetService<IClipboardService>()?.SetTextAsync(text) ?? Task.CompletedTask;

    /// <summary>The services the view models and the windows are given.</summary>
    private IServiceProvider CreateServices()
    {
        var services = new ServiceCollection();
        services.AddTorleVanViewModels();
        var record = new TrashRecord(TrashRecord.DefaultFilePath);
        services.AddSingleton<ISettingsService>(new JsonSettingsService(JsonSettingsService.DefaultFilePath));
        services.AddSingleton<IPlatformService>(new PlatformService(record));
        services.AddSingleton<IFileSystemService>(provider =>
        {
            IFileSystemService files = new RecordedTrashFileSystemService(new FileSystemService(),
                provider.GetRequiredService<IPlatformService>().GetRootLocations().FirstOrDefault(root => root.Kind == RootLocationKind.Trash)?.FullPath ?? "",
                record);
            // The tags' folders (tags:Red) list what carries each colour.
            return provider.GetService<ITagService>() is { } tags ? new TagFolderFileSystemService(files, tags) : files;
        });
        services.AddSingleton<IFileOperationService>(provider => new FileOperationService(provider.GetService<ITagService>()));
        services.AddSingleton<IPreviewService, PreviewService>();
        services.AddSingleton<ITextFileService, TextFileService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IClipboardService>(new ClipboardService(() => ActiveWindow));
        services.AddSingleton(new UpdateState(CurrentVersion, TimeProvider.System));
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IThumbnailService>(_ => ThumbnailService.ForThisSystem());
        services.AddSingleton<IFileTypeService>(_ => OperatingSystem.IsMacOS() ? new MacFileTypeService()
            : OperatingSystem.IsWindows() ? new WindowsFileTypeService() : new FileTypeService());
        if (OperatingSystem.IsLinux()) services.AddSingleton<ITagService, LinuxTagService>();
        else if (OperatingSystem.IsMacOS()) services.AddSingleton<ITagService>(_ => new MacTagService());
        services.AddSingleton(_ => AiKeyStores.ForThisSystem());
        services.AddSingleton<IFolderContextService>(provider => new FolderContextService(new System.IO.Abstractions.FileSystem(),
            provider.GetService<IFileTypeService>(), provider.GetService<ITagService>(), mountOf: path => FolderIdentity.MountOf(path)!));
        services.AddSingleton<IReadOnlyList<IAiProvider>>(_ =>
        {
            // One client for the three, through the network door; an answer streams for as long as it takes.
            var http = NetworkDoorHandler.CreateClient(NetworkDoorHandler.CreateSystemHandler(), TimeSpan.FromMinutes(10), followRedirects: false);
            return [new OpenAiProvider(http), new ClaudeProvider(http), new GeminiProvider(http)];
        });
        services.AddSingleton<IDefaultFileViewer>(_ =>
            OperatingSystem.IsLinux() ? LinuxDefaultFileViewer.ForThisApp()
            : OperatingSystem.IsMacOS() ? MacDefaultFileViewer.ForThisApp()
            : OperatingSystem.IsWindows() ? WindowsDefaultFileViewer.ForThisApp()
            : new NoDefaultFileViewer("the file manager"));
        services.AddSingleton<DefaultFileViewerViewModel>();
        services.AddSingleton<IDialogService>(provider =>
        {
            var platform = provider.GetRequiredService<IPlatformService>();
            var settings = provider.GetRequiredService<ISettingsService>();
            DialogService? dialogs = null;
            dialogs = new DialogService(
                owner: () => ActiveWindow,
                openWindow: folder => OpenWindow(folder).Show(),
                openWindowWithTab: tab => OpenWindow(tab).Show(),
                createFullDiskAccess: provider.GetRequiredService<FullDiskAccessViewModel>,
                createAbout: () => AboutViewModel.FromAssembly(typeof(App).Assembly, () => dialogs!.ShowUpdates(), platform.OpenWithDefaultApplication),
                createUpdates: found => new UpdateViewModel(provider.GetRequiredService<IUpdateService>(), settings, platform,
                    provider.GetRequiredService<UpdateState>(), found),
                createReport: details => new ReportProblemViewModel(ReportSystem.ForThisApp(),
                    Program.ErrorLog.ReadTail(ReportProblemViewModel.LogLines), details, platform.OpenWithDefaultApplication, CopyText),
                createSettings: () => new SettingsViewModel(provider.GetRequiredService<AiConnections>(), platform.OpenWithDefaultApplication,
                    provider.GetRequiredService<AiFolderPermissions>()) { Confirm = dialogs!.ConfirmAsync },
                createWelcome: tab => new WelcomeViewModel(tab, platform, settings,
                    PlatformUi.WelcomeKeys.Select(key => new WelcomeKeyViewModel(key.When, key.Does)).ToList(), OperatingSystem.IsMacOS()));
            return dialogs;
        });
        return services.BuildServiceProvider();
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
