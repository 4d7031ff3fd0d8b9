/*
 * Builds the Mac native menus as Avalonia NativeMenu trees. The application menu's items either
 * run caller-supplied actions or send standard selectors to the shared NSApplication through raw
 * objc_msgSend calls. Each window's menu bar routes its items to the selected tab's commands
 * through the captured `open` reference, which the window's Closed handler clears so later clicks
 * fall back or are disabled. KeepAppMenuFirst walks AppKit's main menu and moves the item whose
 * submenu holds the quit title to index 0. KeepAppMenuFirstAfterEveryWindow posts that step to the
 * UI thread after window activation changes and closes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TorleVan.Desktop.Views;
using TorleVan.Infrastructure;
using TorleVan.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;

namespace TorleVan.Desktop.Platform.MacOS;

/// <summary>
/// Native menus for the Mac target: the application menu, each window's menu bar, and keeping the application menu first in AppKit's main menu.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacAppMenu
{
    private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjCLibrary)] private static extern nint objc_getClass(string name);
    [DllImport(ObjCLibrary)] private static extern nint sel_registerName(string name);
    [DllImport(ObjCLibrary)] private static extern nint objc_msgSend(nint receiver, nint selector);
    /// <summary>
    /// One-argument form for selectors that take an object or pointer, such as removeItem:,
    /// initWithUTF8String: and the nil sender of hide:.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint objc_msgSend(nint receiver, nint selector, nint argument);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint objc_msgSend_nint(nint receiver, nint selector);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint objc_msgSend_nint(nint receiver, nint selector, nint argument);
    /// <summary>
    /// The index goes as nint, which has the width of NSInteger on 64-bit macOS.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint objc_msgSend_index(nint receiver, nint selector, nint index);
    /// <summary>
    /// Two-argument form with a void return, used only for insertItem:atIndex:.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern void objc_msgSend_insert(nint receiver, nint selector, nint item, nint index);
    /// <summary>
    /// Returns the application menu; the caller's delegates supply the about, update, settings and
    /// disk-access behaviour, and defaultFileViewer may return null at any call.
    /// </summary>
    public static NativeMenu Create(Application application, Action showAbout, Action showFullDiskAccess, Action checkForUpdates, Action showSettings, Func<DefaultFileViewerViewModel?> defaultFileViewer, AppWideMenu appWide)
    {
        // Same fallback as QuitHeader: KeepAppMenuFirst finds this menu by the quit item's title,
        // so both strings must come out equal.
        string name = application.Name ?? "TorleVan";

        var about = new NativeMenuItem($"About {name}");
        about.Click += (_, _) => showAbout();

        var update = new NativeMenuItem(PlatformUi.CheckForUpdatesHeader);
        update.Click += (_, _) => checkForUpdates();

        var settings = new NativeMenuItem(PlatformUi.SettingsHeader) { Gesture = PlatformUi.SettingsGesture };
        settings.Click += (_, _) => showSettings();

        var fullDiskAccess = new NativeMenuItem("Full Disk Access…");
        fullDiskAccess.Click += (_, _) => showFullDiskAccess();

        NativeMenuItem fileViewer = new(PlatformUi.MakeDefaultFileViewerHeader);
        // After toggling, the header and enabled state are recomputed at once rather than waiting
        // for the next NeedsUpdate; with a null view model the click only refreshes.
        fileViewer.Click += (_, _) =>
        {
            defaultFileViewer()?.ToggleCommand.Execute(null);
            RefreshDefaultFileViewer();
        };

        var hide = new NativeMenuItem($"Hide {name}") { Gesture = new(Key.H, KeyModifiers.Meta) };
        // Standard NSApplication actions, sent with a zero (nil) sender.
        hide.Click += (_, _) => SendToApplication("hide:");

        var hideOthers = new NativeMenuItem("Hide Others") { Gesture = new(Key.H, KeyModifiers.Meta | KeyModifiers.Alt) };
        hideOthers.Click += (_, _) => SendToApplication("hideOtherApplications:");

        var showAll = new NativeMenuItem("Show All");
        showAll.Click += (_, _) => SendToApplication("unhideAllApplications:");

        var quit = new NativeMenuItem($"Quit {name}") { Gesture = new(Key.Q, KeyModifiers.Meta) };
        // Shutdown is requested through the desktop lifetime; under any other lifetime the item
        // does nothing.
        quit.Click += (_, _) =>
        {
            if (application.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.TryShutdown();
        };

        NativeMenu appMenu;
        // The two layouts differ only in the settings item and the separator after it.
        if (!PlatformUi.HasSettings)
        {
            appMenu =
            [
                about,
                update,
                new NativeMenuItemSeparator(),
                fullDiskAccess,
                fileViewer,
                new NativeMenuItemSeparator(),
                hide,
                hideOthers,
                showAll,
                new NativeMenuItemSeparator(),
                quit,
            ];
        }
        else
        {
            appMenu =
            [
                about,
                update,
                new NativeMenuItemSeparator(),
                settings,
                new NativeMenuItemSeparator(),
                fullDiskAccess,
                fileViewer,
                new NativeMenuItemSeparator(),
                hide,
                hideOthers,
                showAll,
                new NativeMenuItemSeparator(),
                quit,
            ];
        }

        // NeedsUpdate is raised before the menu is shown, so the view model is re-read and the
        // default-viewer item reflects the current state each time the menu opens.
        appMenu.NeedsUpdate += (_, _) =>
        {
            defaultFileViewer()?.Refresh();
            RefreshDefaultFileViewer();
        };

        NativeMenu applicationMenu = [new NativeMenuItem { Menu = appMenu }];

        foreach (NativeMenuItem menu in appWide.Menus)
            applicationMenu.Add(menu);

        return appMenu;

        // Example: a default viewer gives the restore header naming SystemViewerName and stays
        // enabled if CanBecomeDefault. A non-default viewer also needs an open MainWindow to be
        // enabled. A null view model gives the make-default header, disabled.
        void RefreshDefaultFileViewer()
        {
            DefaultFileViewerViewModel? viewer = defaultFileViewer();
            fileViewer.Header = viewer is { IsDefault: true } ? PlatformUi.RestoreDefaultFileViewerHeader(viewer.SystemViewerName) : PlatformUi.MakeDefaultFileViewerHeader;
            fileViewer.IsEnabled = viewer is { CanBecomeDefault: true } &&
                (viewer.IsDefault ||
                 application.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
                 lifetime.Windows.OfType<MainWindow>().Any());
        }
    }

    /// <summary>Sends a selector to the shared NSApplication.</summary>
    private static void SendToApplication(string selector) =>
        objc_msgSend(
            objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication")),
            sel_registerName(selector),
            nint.Zero);

    /// <summary>The menu bar of one window.</summary>
    public static NativeMenu CreateWindowMenu(Window window, WindowSession session, WindowViewModel tabs, AppHelp help)
    {
        // The merge command receives this window's tabs as its parameter, so it knows which window
        // to merge into.
        NativeMenuItem merge = new(PlatformUi.MergeAllWindowsHeader) { CommandParameter = tabs, Command = session.MergeAllWindowsCommand };
        // Captured by every closure below; the Closed handler sets it to null, which is how those
        // closures detect a closed window.
        WindowViewModel? open = tabs;

        NativeMenuItem minimize = new(PlatformUi.MinimizeHeader) { Gesture = PlatformUi.MinimizeGesture };
        minimize.Click += (_, _) => window.WindowState = WindowState.Minimized;

        NativeMenuItem report = new(PlatformUi.ReportProblemHeader);
        report.Click += (_, _) => Send(tab => tab.ReportProblemCommand, help.ReportProblem);

        NativeMenuItem feedback = new(PlatformUi.SendFeedbackHeader);
        feedback.Click += (_, _) => Send(tab => tab.SendFeedbackCommand, help.SendFeedback);

        NativeMenuItem email = new(PlatformUi.EmailFeedbackHeader);
        email.Click += (_, _) => Send(tab => tab.EmailFeedbackCommand, help.EmailFeedback);

        // Once the window is closed, the file menu's command source returns null.
        WindowFileMenu file = new(() => open == null ? null : FileCommands.For(open));
        // After close the menu passes no own window, so only a currently active window can become
        // the edit target.
        NativeMenu edit = EditMenu.Create(() => EditTargetNow(open == null ? null : window));
        // A go target exists only while this window is active and has a selected tab; the typing
        // state comes from MainWindow and is Typing.No for any other window type.
        GoTarget? FileListGo()
        {
            MainViewModel? tab = open?.SelectedTab;
            if (tab is null || !window.IsActive) return null;
            MainWindow? main = window as MainWindow;
            return new(GoCommands.For(tab), main?.TypingNow() ?? Typing.No);
        }

        // With no target, GoMenu receives the default GoTarget value.
        NativeMenu go = GoMenu.Create(() => FileListGo() ?? default);
        NativeMenu windowMenu =
        [
            new NativeMenuItem(PlatformUi.FileMenuHeader) { Menu = file.Menu },
            new NativeMenuItem(PlatformUi.EditMenuHeader) { Menu = edit },
            new NativeMenuItem(PlatformUi.GoMenuHeader) { Menu = go },
            new NativeMenuItem(PlatformUi.WindowMenuHeader)
            {
                Menu =
                [
                    minimize,
                    new NativeMenuItemSeparator(),
                    merge,
                ],
            },
            new NativeMenuItem(PlatformUi.HelpMenuHeader)
            {
                Menu =
                [
                    report,
                    new NativeMenuItemSeparator(),
                    feedback,
                    email,
                ],
            },
        ];
        // On close, merge loses its command and window-bound items are disabled. In the go menu
        // every item except separators is disabled.
        window.Closed += (_, _) =>
        {
            open = null;
            merge.Command = null;
            merge.IsEnabled = false;
            minimize.IsEnabled = false;
            file.WindowClosed();
            foreach (NativeMenuItem item in go.Items.OfType<NativeMenuItem>().Where(item => item is not NativeMenuItemSeparator)) item.IsEnabled = false;
        };
        return windowMenu;

        // Runs the selected tab's command, or the window-free help action when the window is
        // closed or has no selected tab.
        void Send(Func<MainViewModel, System.Windows.Input.ICommand> command, Action withoutWindow)
        {
            MainViewModel? tab = open?.SelectedTab;
            if (tab == null) withoutWindow();
            else command(tab).Execute(null);
        }
    }

    /// <summary>The edit target of the active window, or of the menu's own window when none is active.</summary>
    internal static EditTarget EditTargetNow(Window? own)
    {
        // Prefers the first active window of the desktop lifetime, then the menu's own window;
        // with neither, front is null.
        Window? front = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(w => w.IsActive) ?? own;
        return EditMenu.TargetIn(front, focused =>
        {
            MainViewModel? tab = (front as MainWindow)?.Tabs?.SelectedTab;
            // The null-forgiving cast holds because tab is non-null only when front is a
            // MainWindow.
            return tab is null ? null : (FileEdits.For(tab), (front as MainWindow)!.FileListHasKeyboard(focused));
        });
    }

    /// <summary>
    /// Moves the item of NSApp's main menu whose submenu holds the quit item to the front; the item already first is left alone.
    /// </summary>
    public static void KeepAppMenuFirst()
    {
        // Reads NSApp.mainMenu; zero means there is no main menu yet and nothing to reorder.
        nint main = objc_msgSend(objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication")), sel_registerName("mainMenu"));
        if (main == nint.Zero) return;
        // A UTF-8 copy for building an NSString; both the copy and the owned NSString from
        // alloc/init are freed in the finally block.
        nint title = Marshal.StringToCoTaskMemUTF8(QuitHeader);
        nint key = objc_msgSend(objc_msgSend(objc_getClass("NSString"), sel_registerName("alloc")), sel_registerName("initWithUTF8String:"), title);
        try
        {
            nint count = objc_msgSend_nint(main, sel_registerName("numberOfItems"));
            // Starts at 1 because an item already at index 0 is left where it is.
            for (nint index = 1; index < count; index++)
            {
                nint item = objc_msgSend_index(main, sel_registerName("itemAtIndex:"), index);
                nint submenu = item == nint.Zero ? nint.Zero : objc_msgSend(item, sel_registerName("submenu"));
                // indexOfItemWithTitle: returns -1 when the title is absent, so only a submenu
                // holding the quit title passes.
                if (submenu == nint.Zero || objc_msgSend_nint(submenu, sel_registerName("indexOfItemWithTitle:"), key) < 0) continue;
                // Retained before removeItem: so the menu's release cannot free the item before it
                // is reinserted; the release afterwards balances this retain.
                objc_msgSend(item, sel_registerName("retain"));
                objc_msgSend(main, sel_registerName("removeItem:"), item);
                objc_msgSend_insert(main, sel_registerName("insertItem:atIndex:"), item, 0);
                objc_msgSend(item, sel_registerName("release"));
                // Only the first matching item is moved.
                return;
            }
        }
        finally
        {
            objc_msgSend(key, sel_registerName("release"));
            // Frees the buffer only after the NSString built from it has been released.
            Marshal.FreeCoTaskMem(title);
        }
    }

    /// <summary>Runs <see cref="KeepAppMenuFirst"/> again after every window activation change and every window close.</summary>
    public static void KeepAppMenuFirstAfterEveryWindow()
    {
        // Deactivation too: closing the window that was active activates one that reset the menu.
        Window.IsActiveProperty.Changed.AddClassHandler<Window>((_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(KeepAppMenuFirst));
        // Last window closing leaves no window to report that.
        Window.WindowClosedEvent.AddClassHandler<Window>((_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(KeepAppMenuFirst));
    }

    /// <summary>Avalonia's own text for the quit item, named for the application as it does.</summary>
    private static string QuitHeader => $"Quit {Application.Current?.Name ?? "TorleVan"}";
}
