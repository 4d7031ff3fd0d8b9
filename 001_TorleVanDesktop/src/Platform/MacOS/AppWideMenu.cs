/*
 * Builds the macOS menu bar once and binds each item to a provider callback. Commands ask for the
 * key window, session, front tabs, edit target or help routes only when they run, so they follow
 * whatever window is in front. Minimize and Merge are the only items with enablement checks.
 * Update re-evaluates those checks; it runs once at the end of construction and again before the
 * Window menu is shown. Help items do nothing while the help provider returns null.
 */
namespace TorleVan.Desktop.Platform.MacOS;

using System;
using System.Collections.Generic;
using Avalonia.Controls;
using TorleVan.ViewModels;
using CommunityToolkit.Mvvm.Input;

/// <summary>
///     The app-wide menus: File > New Window, Edit, Window > Minimize / Merge All Windows, Help.
///     Items are built once and evaluated against what's front; <see cref="Update" /> refreshes their commands.
///     <see cref="Menus" /> comes back in macOS order (File, Edit, Window, Help).
/// </summary>
public sealed class AppWideMenu
{
    /// <summary>
    /// These hold providers rather than values, and are called anew on every Execute or CanExecute.
    /// </summary>
    private readonly Func<Window?> _keyWindow;
    private readonly Func<WindowSession?> _session;
    private readonly Func<WindowViewModel?> _frontTabs;

    public AppWideMenu(Action newWindow, Func<EditTarget?> editTarget, Func<Window?> keyWindow,
        Func<WindowSession?> session, Func<WindowViewModel?> frontTabs, Func<AppHelp?> help)
    {
        _keyWindow = keyWindow;
        _session = session;
        _frontTabs = frontTabs;

        NewWindow = new NativeMenuItem(PlatformUi.DockNewWindowHeader)
        {
            Gesture = PlatformUi.NewWindowGesture,
            Command = new RelayCommand(newWindow)
        };
        Minimize = new NativeMenuItem(PlatformUi.MinimizeHeader)
        {
            Gesture = PlatformUi.MinimizeGesture,
            Command = new RelayCommand(
                () =>
                {
                    // The check runs again at execution time because the key window may have
                    // changed or lost CanMinimize since the menu was last refreshed.
                    if (MinimizableWindow(_keyWindow()) is { } window)
                    {
                        window.WindowState = WindowState.Minimized;
                    }
                },
                () => MinimizableWindow(_keyWindow()) is not null)
        };
        // Merge is enabled only when there is a front tab set and a session whose
        // MergeAllWindowsCommand accepts it; a null session leaves it disabled.
        Merge = new NativeMenuItem(PlatformUi.MergeAllWindowsHeader)
        {
            Command = new RelayCommand(
                () => _session()?.MergeAllWindowsCommand.Execute(_frontTabs()),
                () => _frontTabs() is { } tab &&
                      (_session()?.MergeAllWindowsCommand.CanExecute(tab) ?? false))
        };
        ReportProblem = new NativeMenuItem(PlatformUi.ReportProblemHeader)
        {
            Command = new RelayCommand(() => help()?.ReportProblem())
        };
        SendFeedback = new NativeMenuItem(PlatformUi.SendFeedbackHeader)
        {
            Command = new RelayCommand(() => help()?.SendFeedback())
        };
        EmailFeedback = new NativeMenuItem(PlatformUi.EmailFeedbackHeader)
        {
            Command = new RelayCommand(() => help()?.EmailFeedback())
        };

        var windowMenu = new NativeMenu { Minimize, new NativeMenuItemSeparator(), Merge };
        // NeedsUpdate fires before the Window menu is displayed, so Minimize and Merge reflect the
        // current front window.
        windowMenu.NeedsUpdate += (_, _) => Update();

        // A null edit target becomes default(EditTarget): Focused and Files are null and
        // FileListHasKeyboard is false, not the parameter default of true.
        Menus = new[]
        {
            new NativeMenuItem(PlatformUi.FileMenuHeader)
                { Menu = new NativeMenu { NewWindow } },
            new NativeMenuItem(PlatformUi.EditMenuHeader) { Menu = EditMenu.Create(() => editTarget() ?? default) },
            new NativeMenuItem(PlatformUi.WindowMenuHeader) { Menu = windowMenu },
            new NativeMenuItem(PlatformUi.HelpMenuHeader)
            {
                Menu = new NativeMenu
                {
                    ReportProblem,
                    new NativeMenuItemSeparator(),
                    SendFeedback,
                    EmailFeedback
                }
            }
        };
        // This first refresh sets the initial enabled state of Minimize and Merge.
        Update();
    }

    /// <summary>File, Edit, Window, Help — for the native menu bar.</summary>
    public IReadOnlyList<NativeMenuItem> Menus { get; }

    public NativeMenuItem NewWindow { get; }
    public NativeMenuItem Minimize { get; }
    public NativeMenuItem Merge { get; }
    public NativeMenuItem ReportProblem { get; }
    public NativeMenuItem SendFeedback { get; }
    public NativeMenuItem EmailFeedback { get; }

    /// <summary>
    /// The casts rely on Minimize and Merge still holding the RelayCommand set in the constructor,
    /// and they throw if either Command has been replaced.
    /// </summary>
    public void Update()
    {
        ((RelayCommand)Minimize.Command!).NotifyCanExecuteChanged();
        ((RelayCommand)Merge.Command!).NotifyCanExecuteChanged();
    }

    /// <summary>The window if it can minimize, else null.</summary>
    private static Window? MinimizableWindow(Window? window) =>
        window is not null && window.CanMinimize ? window : null;
}
