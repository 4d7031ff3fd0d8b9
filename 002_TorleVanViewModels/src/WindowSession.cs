/*
 * Tracks which windows are open and the order they opened in, saves that session through
 * ISettingsService and restores it at startup. Callers must report each window to Opened and
 * Closed. Closed collects windows shut between BeginQuit and EndQuit and writes them, in opening
 * order, when the last one closes. The merge command moves the tabs of every other window into one
 * window, and the reopen toggle persists its flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

// Owns the app-wide state shared by every window: which of them takes part in
// session restore at all, which windows are currently open and in what order.
public partial class WindowSession : ObservableObject
{
    private readonly ISettingsService _settings;

    public bool IsFirstInstance { get; set; } = true;

    // Whether closing the last window also quits the application.
    public bool QuitsWithLastWindow { get; set; } = !OperatingSystem.IsMacOS();

    public WindowSession(ISettingsService settings)
    {
        _settings = settings;
        // The flag is read from settings once here; afterwards only ToggleReopenWindows changes
        // it.
        ReopenWindows = settings.Load().ReopenWindows;
    }

    [ObservableProperty]
    public partial bool ReopenWindows { get; private set; }

    public bool HasNoWindow => _windows.Count == 0;

    // The saved windows to reopen. Empty unless reopening is enabled and this is
    // the first instance.
    public IReadOnlyList<SavedWindow> WindowsToReopen =>
        ReopenWindows && IsFirstInstance
            ? (_settings.Load().SavedWindows ?? Array.Empty<SavedWindow>()).Where(window => window is not null).ToList()
            : new List<SavedWindow>();

    public IReadOnlyList<WindowViewModel> Reopen(Func<MainViewModel> createTab)
    {
        var windows = WindowsToReopen;
        if (windows.Count == 0) return Array.Empty<WindowViewModel>();

        // ViewMode is read before the windows are built and written back afterwards, so any
        // ViewMode saved while constructing them is replaced by the earlier value.
        var viewMode = _settings.Load().ViewMode;
        var restored = windows.Select(saved => new WindowViewModel(createTab, saved)).ToList();
        _settings.Save(_settings.Load() with { ViewMode = viewMode });
        return restored;
    }

    private readonly Dictionary<WindowViewModel, int> _windows = new();

    // Opening sequence number.
    private int _opened;

    public void Opened(WindowViewModel window)
    {
        // Numbers count up from 0 for each call, so a window registered twice keeps only its
        // newest number.
        _windows[window] = _opened++;
        MergeAllWindowsCommand.NotifyCanExecuteChanged();
    }

    // Windows closed during a quit, with their opening order, saved together once
    // the last one closes.
    private readonly List<(int Order, SavedWindow Window)> _closedByQuit = new();

    public void Closed(WindowViewModel window)
    {
        // A window that is not registered is ignored, so a repeated Closed call does nothing.
        if (!_windows.Remove(window, out var order)) return;
        MergeAllWindowsCommand.NotifyCanExecuteChanged();

        var saved = window.Save();
        // A window that is not the last is kept only while quitting; otherwise it is simply
        // forgotten.
        if (_windows.Count > 0)
        {
            if (_quitting && saved is not null) _closedByQuit.Add((order, saved));
            return;
        }

        // The user closed the last window and the app keeps running, so nothing is written and the
        // previously saved session stays.
        if (!_quitting && !QuitsWithLastWindow)
        {
            _closedByQuit.Clear();
            return;
        }

        if (saved is not null) _closedByQuit.Add((order, saved));

        // Example: windows opened as 0, 1, 2 and closed as 2, 0, 1 during a quit are saved as 0,
        // 1, 2.
        if (_closedByQuit.Count > 0)
            Save(_closedByQuit.OrderBy(closed => closed.Order).Select(closed => closed.Window).ToList());
        _closedByQuit.Clear();
    }

    public event EventHandler<WindowViewModel>? Merged;

    private bool _quitting;

    public void BeginQuit()
    {
        _quitting = true;
        // Quitting with no windows open on a platform that stays running stores an empty session.
        if (_windows.Count == 0 && !QuitsWithLastWindow)
        {
            _closedByQuit.Clear();
            Save(Array.Empty<SavedWindow>());
        }
    }

    public void EndQuit() => _quitting = false;

    [RelayCommand(CanExecute = nameof(CanMergeAllWindows))]
    private void MergeAllWindows(WindowViewModel into)
    {
        // Checked again because the method can run without going through the command's CanExecute.
        if (!CanMergeAllWindows(into)) return;

        // The list is copied and sorted by opening order, so tabs from earlier windows end up
        // first in the target window.
        foreach (var window in _windows.Where(window => window.Key != into)
                                       .OrderBy(window => window.Value)
                                       .Select(window => window.Key)
                                       .ToList())
        {
            // Copied because Detach changes the window's Tabs while the loop runs.
            foreach (var tab in window.Tabs.ToList())
            {
                window.Detach(tab);
                into.Adopt(tab, into.Tabs.Count, false);
            }
        }

        Merged?.Invoke(this, into);
    }

    private bool CanMergeAllWindows(WindowViewModel? into)
        => into is not null && _windows.Count > 1 && _windows.ContainsKey(into);

    [RelayCommand]
    private void ToggleReopenWindows()
    {
        ReopenWindows = !ReopenWindows;

        var settings = _settings.Load();
        _settings.Save(settings with
        {
            ReopenWindows = ReopenWindows,
            SavedWindows = ReopenWindows ? settings.SavedWindows : Array.Empty<SavedWindow>()
        });
    }

    // Only the first instance writes the session.
    private void Save(IReadOnlyList<SavedWindow> windows)
    {
        // When reopening is off, saving stores an empty list instead of the given windows.
        if (!IsFirstInstance) return;

        _settings.Save(_settings.Load() with
        {
            SavedWindows = ReopenWindows ? windows : Array.Empty<SavedWindow>()
        });
    }
}
