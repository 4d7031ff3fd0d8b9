/*
 * Opens each of the app's dialogs as an Avalonia window, building its ViewModel from a factory
 * delegate given to the constructor and finding its owner through a delegate that is asked again
 * on every request. Modal dialogs await ShowDialog on the owner and then hand the keyboard back
 * with RestoreKeyboardAfterDialog when the owner is a MainWindow. Modeless windows such as About,
 * Settings, Updates and Report Problem keep the open window in a field, bring it forward on a
 * second request, and clear the field in their Closed handler. Property windows are kept in a
 * dictionary keyed by their set of paths. The network drive dialogs run only on Windows and turn
 * an IOException into a notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using TorleVan.Desktop.Platform.Windows;
using TorleVan.Desktop.Views;
using TorleVan.ViewModels;
using TorleVan.Core.Models;

namespace TorleVan.Desktop.Services;

/// <summary>The app's dialogs, each shown as a window of its own.
/// The ViewModels ask for them through <see cref="IDialogService"/>.</summary>
public sealed class DialogService : IDialogService
{
    // The property windows that are open, one for each set of items.
    private readonly Dictionary<string, PropertiesWindow> _propertiesWindows = new(StringComparer.Ordinal);

    // Each of the others is open at most once, so each keeps its own field.
    private WelcomeWindow? _welcomeWindow;
    private FullDiskAccessWindow? _fullDiskAccessWindow;
    private AboutWindow? _aboutWindow;
    private UpdateWindow? _updateWindow;
    private ReportProblemWindow? _reportWindow;
    private SettingsWindow? _settingsWindow;

    /// <summary>Set while the welcome window is being moved off the window that owns it.</summary>
    private bool _welcomeMoving;

    /// <summary>The window a dialog is centered on and stays above.</summary>
    private readonly Func<Window?> _owner;
    /// <summary>
    /// Both OpenWindow overloads only forward to these two delegates, so this class never builds a
    /// main window itself.
    /// </summary>
    private readonly Action<string> _openWindow;
    private readonly Action<MainViewModel> _openWindowWithTab;
    /// <summary>
    /// Each factory is called once for every window that opens, so a dialog never reuses an earlier
    /// dialog's ViewModel.
    /// </summary>
    private readonly Func<FullDiskAccessViewModel> _createFullDiskAccess;
    private readonly Func<AboutViewModel> _createAbout;
    private readonly Func<UpdateInfo?, UpdateViewModel> _createUpdates;
    private readonly Func<string?, ReportProblemViewModel> _createReport;
    private readonly Func<SettingsViewModel> _createSettings;
    private readonly Func<MainViewModel, WelcomeViewModel> _createWelcome;

    /// <summary>
    /// Only stores the delegates. Nothing is called until a dialog is asked for, so the owner can
    /// be a different window on each request.
    /// </summary>
    public DialogService(Func<Window?> owner,
                         Action<string> openWindow,
                         Action<MainViewModel> openWindowWithTab,
                         Func<FullDiskAccessViewModel> createFullDiskAccess,
                         Func<AboutViewModel> createAbout,
                         Func<UpdateInfo?, UpdateViewModel> createUpdates,
                         Func<string?, ReportProblemViewModel> createReport,
                         Func<SettingsViewModel> createSettings,
                         Func<MainViewModel, WelcomeViewModel> createWelcome)
    {
        _owner = owner;
        _openWindow = openWindow;
        _openWindowWithTab = openWindowWithTab;
        _createFullDiskAccess = createFullDiskAccess;
        _createAbout = createAbout;
        _createUpdates = createUpdates;
        _createReport = createReport;
        _createSettings = createSettings;
        _createWelcome = createWelcome;
    }

    /// <summary>The property windows that are currently open.</summary>
    public IReadOnlyCollection<PropertiesWindow> PropertiesWindows => _propertiesWindows.Values;

    /// <inheritdoc />
    public void OpenWindow(string folder) => _openWindow(folder);

    /// <inheritdoc />
    public void OpenWindow(MainViewModel tab) => _openWindowWithTab(tab);

    /// <inheritdoc />
    public async Task<bool> ConfirmAsync(Confirmation confirmation)
    {
        var parent = _owner();
        // Without an owner nothing is shown and the answer counts as no.
        if (parent == null) return false;
        var window = new ConfirmWindow { DataContext = confirmation };
        // A dialog closed without a value gives null, which is read as false.
        var result = await window.ShowDialog<bool?>(parent) ?? false;
        (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        return result;
    }

    /// <inheritdoc />
    public async Task ChooseApplicationAsync(ChooseApplicationViewModel chooser)
    {
        var window = new ChooseApplicationWindow { DataContext = chooser };
        var parent = _owner();
        // Unlike the other modal dialogs, this one still opens without an owner, as a plain
        // window, and the task then completes without waiting for it to close.
        if (parent != null)
        {
            await window.ShowDialog(parent);
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        }
        else window.Show();
    }

    /// <inheritdoc />
    public async Task RenameItemsAsync(RenameItemsViewModel rename)
    {
        var window = new RenameItemsWindow { DataContext = rename };
        var parent = _owner();
        // Without an owner nothing is shown, and the task completes at once.
        if (parent != null)
        {
            await window.ShowDialog(parent);
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        }
    }

    /// <inheritdoc />
    public async Task ConnectToServerAsync(ConnectToServerViewModel connect)
    {
        var parent = _owner();
        // Without an owner nothing is shown, and the connection is never asked for.
        if (parent == null) return;
        var window = new ConnectToServerWindow { DataContext = connect };
        await window.ShowDialog(parent);
        (parent as MainWindow)?.RestoreKeyboardAfterDialog();
    }

    /// <inheritdoc />
    public async Task AskWhatWillBeSentAsync(WhatWillBeSentViewModel screen)
    {
        var parent = _owner();
        if (parent == null) return;
        var window = new WhatWillBeSentWindow { DataContext = screen };
        await window.ShowDialog(parent);
        (parent as MainWindow)?.RestoreKeyboardAfterDialog();
    }

    /// <inheritdoc />
    public Task<string?> MapNetworkDriveAsync()
    {
        // Off Windows there is no such dialog, and null means that nothing was mapped.
        if (!OperatingSystem.IsWindows()) return Task.FromResult<string?>(null);
        var parent = _owner();
        if (parent == null) return Task.FromResult<string?>(null);
        try
        {
            // The owner's native handle is passed to the system dialog, or 0 when the owner has
            // none.
            var chosen = MapNetworkDrive.Show(parent.TryGetPlatformHandle()?.Handle ?? 0);
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
            // The call returns its answer directly, so the returned task has already completed.
            return Task.FromResult(chosen);
        }
        catch (System.IO.IOException error)
        {
            // The system's message is shown with some advice, and the caller gets null, as if
            // nothing had been chosen.
            ShowNotice(new Notice(PlatformUi.MapNetworkDriveFailedTitle,
                                  error.Message + " Check the folder's path and your network, then try again."));
            return Task.FromResult<string?>(null);
        }
    }

    /// <inheritdoc />
    public Task<bool> DisconnectNetworkDriveAsync()
    {
        // Off Windows, false means that nothing was disconnected.
        if (!OperatingSystem.IsWindows()) return Task.FromResult(false);
        var parent = _owner();
        // Without a window there is nothing for the dialog to be centered on.
        if (parent == null) return Task.FromResult(false);
        try
        {
            var disconnected = MapNetworkDrive.ShowDisconnect(parent.TryGetPlatformHandle()?.Handle ?? 0);
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
            return Task.FromResult(disconnected);
        }
        catch (System.IO.IOException error)
        {
            // The failure is shown as a notice, and the caller is told that nothing was
            // disconnected.
            ShowNotice(new Notice(PlatformUi.DisconnectNetworkDriveFailedTitle,
                                  error.Message + " Try again, or disconnect it in File Explorer."));
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public async Task AskNameConflictAsync(NameConflictViewModel question)
    {
        var parent = _owner();
        // Without an owner the question is never asked, and the ViewModel is left as it was.
        if (parent == null) return;
        var window = new NameConflictWindow { DataContext = question };
        await window.ShowDialog(parent);
        (parent as MainWindow)?.RestoreKeyboardAfterDialog();
    }

    /// <inheritdoc />
    public void ShowFullDiskAccess()
    {
        if (_fullDiskAccessWindow != null) { _fullDiskAccessWindow.Activate(); return; }
        var parent = _owner();
        _fullDiskAccessWindow = new FullDiskAccessWindow { DataContext = _createFullDiskAccess() };
        // The owner is captured when the window opens, so the keyboard goes back to that window
        // even if another one is current by the time this one closes.
        _fullDiskAccessWindow.Closed += (_, _) =>
        {
            _fullDiskAccessWindow = null;
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };

        if (parent != null) _fullDiskAccessWindow.Show(parent);
        else _fullDiskAccessWindow.Show();
    }

    /// <inheritdoc />
    public bool MoveWelcomeOffWindow(Window window)
    {
        // Returns true only when a welcome window is open and owned by this window, and stores the
        // answer in _welcomeMoving for the Closed handler to read. A call for any other window
        // clears the flag.
        return _welcomeMoving = _welcomeWindow is { } welcome && ReferenceEquals(welcome.Owner, window);
    }

    /// <inheritdoc />
    public void ShowWelcome(MainViewModel tab)
    {
        // At most one welcome window is open at a time, even across tabs. A request for another
        // tab while one is open only activates it, and the new tab is ignored.
        if (_welcomeWindow != null) { _welcomeWindow.Activate(); return; }
        // Owned by the window that shows the tab, if there is one.
        var parent = Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == tab) ?? _owner()
            : _owner();
        // The owner was chosen just above: the main window whose DataContext is this tab, or the
        // owner delegate's window when none matches or the lifetime is not classic desktop.
        var welcome = _createWelcome(tab);
        _welcomeWindow = new WelcomeWindow { DataContext = welcome };
        // Shown is called once the window has actually opened, not when it is created.
        _welcomeWindow.Opened += (_, _) => welcome.Shown();
        _welcomeWindow.Closed += (_, _) =>
        {
            _welcomeWindow = null;
            // Passes false when the close followed MoveWelcomeOffWindow and true otherwise. The
            // flag is then reset so that a later close is not read as a move.
            welcome.Closed(!_welcomeMoving);
            _welcomeMoving = false;
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        if (parent != null) _welcomeWindow.Show(parent);
        else _welcomeWindow.Show();
    }

    /// <inheritdoc />
    public void ShowAbout()
    {
        if (_aboutWindow != null) { _aboutWindow.Activate(); return; }
        var parent = _owner();
        // The ViewModel has no other reference here and goes away with the window.
        _aboutWindow = new AboutWindow { DataContext = _createAbout() };
        _aboutWindow.Closed += (_, _) =>
        {
            _aboutWindow = null;
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        if (parent != null) _aboutWindow.Show(parent);
        else _aboutWindow.Show();
    }

    /// <inheritdoc />
    public void ShowSettings()
    {
        if (_settingsWindow != null) { _settingsWindow.Activate(); return; }
        var parent = _owner();
        var settings = _createSettings();
        _settingsWindow = new SettingsWindow { DataContext = settings };
        _settingsWindow.Closed += (_, _) =>
        {
            _settingsWindow = null;
            // Disposed with its window, and a new one is created the next time Settings opens.
            settings.Dispose();
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        // Not owned by the parent on macOS.
        if (parent != null && !System.OperatingSystem.IsMacOS()) _settingsWindow.Show(parent);
        else _settingsWindow.Show();
    }

    /// <inheritdoc />
    public void ShowUpdates(UpdateInfo? found = null)
    {
        if (_updateWindow != null) { _updateWindow.Activate(); return; }
        // Made before the owner is read. A found update goes straight to the ViewModel.
        var updates = _createUpdates(found);
        var parent = _owner();
        _updateWindow = new UpdateWindow { DataContext = updates };
        _updateWindow.Closed += (_, _) =>
        {
            _updateWindow = null;
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        // Shown before the check starts, so the window is visible while it runs. The check's task
        // is discarded, not awaited.
        if (parent != null) _updateWindow.Show(parent);
        else _updateWindow.Show();
        // Without an update already found, the window checks for one itself.
        if (found == null) _ = updates.CheckAsync();
    }

    /// <inheritdoc />
    public void ShowReportProblem(string? errorDetails = null)
    {
        if (_reportWindow != null) { _reportWindow.Activate(); return; }
        var parent = _owner();
        // errorDetails may be null, in which case the report starts with no error text.
        _reportWindow = new ReportProblemWindow { DataContext = _createReport(errorDetails) };
        _reportWindow.Closed += (_, _) =>
        {
            _reportWindow = null;
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        if (parent != null) _reportWindow.Show(parent);
        else _reportWindow.Show();
    }

    /// <inheritdoc />
    public void ShowFileOperation(FileOperationViewModel operation)
    {
        if (operation.IsFinished) return; // nothing happened
        var parent = _owner();
        // Not kept in a field: several operation windows can be open at once, each one closed by
        // its own operation's Finished event.
        var window = new FileOperationWindow { DataContext = operation };
        // The window closes itself once the work is finished.
        operation.Finished += (_, _) => window.Close();
        window.Closed += (_, _) =>
        {
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        if (parent != null) window.Show(parent);
        else window.Show();
    }

    /// <inheritdoc />
    public void ShowNotice(Notice notice)
    {
        var window = new NoticeWindow { DataContext = notice };
        // With an owner the notice is modal but not awaited, so ShowNotice returns at once.
        // Without one it is a plain window centered on the screen.
        if (_owner() is { } parent)
        {
            // The task is discarded. ShowOverParentAsync gives the keyboard back itself once the
            // notice closes.
            _ = ShowOverParentAsync(window, parent);
            return;
        }
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
    }

    /// <summary>Shows a notice as a dialog over its parent, and gives the keyboard back once it is
    /// closed.</summary>
    private async Task ShowOverParentAsync(NoticeWindow window, Window parent)
    {
        await window.ShowDialog(parent);
        (parent as MainWindow)?.RestoreKeyboardAfterDialog();
    }

    /// <inheritdoc />
    public void ShowProperties(PropertiesViewModel properties)
    {
        // For the paths "b" and "A", the key is "A\nB" on Windows and "A\nb" elsewhere, because
        // ordinal order puts capitals first. The order in which the items were selected therefore
        // does not matter.
        var key = PropertiesKey(properties.Paths);
        if (_propertiesWindows.TryGetValue(key, out var existing))
        {
            // The window already open for these items is brought forward instead.
            properties.Cancel();
            existing.Activate();
            return;
        }
        var parent = _owner();
        // Stored under its key before it is shown, so a request that arrives while it opens finds
        // it.
        _propertiesWindows[key] = new PropertiesWindow { DataContext = properties };
        var window = _propertiesWindows[key];
        window.Closed += (_, _) =>
        {
            // Removing the key lets the same items open a new window later. The ViewModel is
            // cancelled along with its window.
            _propertiesWindows.Remove(key);
            properties.Cancel();
            (parent as MainWindow)?.RestoreKeyboardAfterDialog();
        };
        if (parent != null) window.Show(parent);
        else window.Show();
        // Calculating and loading the icon start only once the window is shown, and neither is
        // awaited.
        properties.CalculateAsync();
        _ = properties.LoadIconAsync();
    }

    /// <summary>The same items are the same window, so that asking for the one that's already open
    /// brings it forward rather than opening a second of it. The paths are sorted, and on Windows
    /// compared without regard to case.</summary>
    public static string PropertiesKey(IReadOnlyList<string> paths)
        => string.Join('\n', paths.Select(p => OperatingSystem.IsWindows() ? p.ToUpperInvariant() : p).Order(StringComparer.Ordinal));

    /// <summary>
    /// Returns null when there is no owner or storage provider, when nothing is picked, or when the
    /// picked item has no local path.
    /// </summary>
    public async Task<string?> PickApplicationAsync()
    {
        var parent = _owner();
        if (parent?.StorageProvider is not { } storage) return null;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The picker starts in /Applications on macOS, Program Files on Windows, and elsewhere in
        // ~/Applications when it exists, otherwise in the home folder.
        var folder = OperatingSystem.IsMacOS() ? "/Applications"
            : OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            : Directory.Exists(Path.Combine(home, "Applications")) ? Path.Combine(home, "Applications")
            : home;
        // Linux gets no filter. On other systems only .app or .exe files are offered, and the
        // Apple type identifier is there for the macOS picker.
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose an application",
            AllowMultiple = false,
            SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(folder),
            FileTypeFilter = OperatingSystem.IsLinux() ? null :
            [
                new FilePickerFileType("Applications")
                {
                    Patterns = OperatingSystem.IsMacOS() ? ["*.app"] : ["*.exe"],
                    AppleUniformTypeIdentifiers = ["com.apple.application-bundle"]
                }
            ]
        });
        // AllowMultiple is false, so only the first item is used.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }
}
