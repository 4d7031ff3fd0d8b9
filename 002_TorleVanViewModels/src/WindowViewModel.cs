/*
 * Manages one window's tabs: the ordered collection of MainViewModel tabs, which one is selected,
 * and the commands that open, close, duplicate, reorder, move and cycle them. Tabs are built by
 * the injected factory and linked back to this window, and every change to the collection calls
 * OnTabsChanged on every tab. When the selection changes, the old tab hands its panes and display
 * toggles to the new one. Before a tab is closed it must finish editing, and closing or detaching
 * the only tab raises CloseRequested for the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

public partial class WindowViewModel : ViewModelBase
{
    public ObservableCollection<MainViewModel> Tabs { get; } = [];

    private readonly Func<MainViewModel> _createTab;

    public WindowViewModel(Func<MainViewModel> createTab, string? folder = null,
        IReadOnlyCollection<string>? select = null)
    {
        _createTab = createTab;
        // Subscribing before the first Add means the first tab is notified too.
        Tabs.CollectionChanged += delegate { OnTabsChanged(); };
        // SelectedTab is set before Add; with no previous tab, OnSelectedTabChanged only marks the
        // new tab selected.
        SelectedTab = CreateTab(folder, select);
        Tabs.Add(SelectedTab);
    }

    public WindowViewModel(Func<MainViewModel> createTab, MainViewModel firstTab)
    {
        _createTab = createTab;
        Tabs.CollectionChanged += delegate { OnTabsChanged(); };
        // This tab comes from outside the factory, so it is linked to this window here, as
        // CreateTab would do.
        firstTab.Window = this;
        SelectedTab = firstTab;
        Tabs.Add(firstTab);
    }

    public WindowViewModel(Func<MainViewModel> createTab, SavedWindow saved)
    {
        _createTab = createTab;
        Tabs.CollectionChanged += delegate { OnTabsChanged(); };
        // A null tab list or null entries are skipped rather than failing the restore.
        foreach (var savedTab in saved.Tabs ?? [])
        {
            if (savedTab is null) continue;
            var tab = CreateTab(null);
            tab.Restore(savedTab);
            Tabs.Add(tab);
        }

        // This guarantees at least one tab, so the clamp below always has a valid range.
        if (Tabs.Count == 0) Tabs.Add(CreateTab(null));

        // An out-of-range saved index is clamped: 5 with three tabs selects index 2, and -1
        // selects 0.
        SelectedTab = Tabs[Math.Clamp(saved.SelectedTab, 0, Tabs.Count - 1)];
    }

    [ObservableProperty] private MainViewModel? _selectedTab;

    [ObservableProperty] private MainViewModel? _contextTab;

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void NewTab() => OpenTab(null);

    public MainViewModel OpenTab(string? folder, bool select = true,
        IReadOnlyCollection<string>? selectItems = null)
    {
        var tab = CreateTab(folder, selectItems);
        Tabs.Add(tab);
        if (select) SelectedTab = tab;
        return tab;
    }

    [RelayCommand]
    private async Task CloseTab(MainViewModel? tab)
    {
        tab ??= SelectedTab;
        // If the tab is not in this window, or it cannot finish editing, the close is abandoned.
        if (!Tabs.Contains(tab) || !await tab.TryFinishEditingAsync()) return;

        if (Tabs.Count == 1)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        var index = Tabs.IndexOf(tab);
        // The selection moves before removal, to the right neighbour or to the left one if the tab
        // is last. For example, closing index 2 of three tabs selects index 1.
        if (tab == SelectedTab) SelectedTab = Tabs[index == Tabs.Count - 1 ? index - 1 : index + 1];
        Tabs.Remove(tab);
        tab.OnWindowClosed();
    }

    [RelayCommand]
    private void DuplicateTab(MainViewModel? tab)
    {
        tab ??= SelectedTab;
        // The duplicate copies only the path and the view mode, and it is inserted right after its
        // source.
        var dup = CreateTab(tab.CurrentPath);
        dup.Options.ViewMode = tab.Options.ViewMode;
        Tabs.Insert(Tabs.IndexOf(tab) + 1, dup);
        SelectedTab = dup;
    }

    [RelayCommand]
    private Task CloseOtherTabs(MainViewModel? tab)
    {
        tab ??= SelectedTab;
        // The kept tab is selected first, so the selection never rests on a tab being closed.
        SelectedTab = tab;
        return CloseTabsAsync(Tabs.Where(other => other != tab).ToList());
    }

    [RelayCommand]
    private Task CloseTabsToTheRight(MainViewModel? tab)
    {
        tab ??= SelectedTab;
        var toClose = Tabs.Skip(Tabs.IndexOf(tab) + 1).ToList();
        if (toClose.Contains(SelectedTab!)) SelectedTab = tab;
        return CloseTabsAsync(toClose);
    }

    [RelayCommand]
    private void CloseAllTabs() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void MoveTabToNewWindow(MainViewModel? tab)
    {
        tab ??= SelectedTab;
        // The only tab cannot be moved out, because this window would be left empty.
        if (Tabs.Count < 2 || !Tabs.Contains(tab)) return;
        Detach(tab);
        tab.Dialogs.OpenWindow(tab);
    }

    public void MoveTab(MainViewModel tab, int index)
    {
        var oldIndex = Tabs.IndexOf(tab);
        // Move needs an existing position, so the target is clamped to the last index. A tab that
        // is not in this window is ignored.
        index = Math.Clamp(index, 0, Tabs.Count - 1);
        if (oldIndex >= 0 && oldIndex != index)
            Tabs.Move(oldIndex, index);
    }

    public void Detach(MainViewModel tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0) return;

        tab.QuickLook.IsOpen = false;
        if (Tabs.Count == 1)
        {
            // Unlike CloseTab, this removes the last tab before asking the host to close the
            // window.
            Tabs.Clear();
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (tab == SelectedTab) SelectedTab = Tabs[index == Tabs.Count - 1 ? index - 1 : index + 1];
        Tabs.Remove(tab);
    }

    public void Adopt(MainViewModel tab, int index, bool select = true)
    {
        tab.Window = this;
        // Insert accepts Count, so an index past the end appends the tab.
        Tabs.Insert(Math.Clamp(index, 0, Tabs.Count), tab);
        if (select) SelectedTab = tab;
        else tab.IsSelectedTab = false;
    }

    [RelayCommand]
    private void SelectNextTab()
    {
        // The index wraps, so with three tabs, index 2 moves to 0.
        SelectedTab = Tabs[(Tabs.IndexOf(SelectedTab!) + 1) % Tabs.Count];
    }

    [RelayCommand]
    private void SelectPreviousTab()
    {
        // Adding Count keeps the operand non-negative, so with three tabs, index 0 becomes
        // (0+3-1)%3 = 2.
        SelectedTab = Tabs[(Tabs.IndexOf(SelectedTab!) + Tabs.Count - 1) % Tabs.Count];
    }

    public SavedWindow? Save()
    {
        var list = new List<SavedTab>();
        var selected = 0;
        foreach (var tab in Tabs)
        {
            var result = tab.Save();
            if (result is null) continue;
            // The index is counted within the saved list, so tabs whose Save returns null shift
            // it. If A saves null and B is selected, selected is 0.
            if (tab == SelectedTab) selected = list.Count;
            list.Add(result);
        }

        return list.Count == 0 ? null : new SavedWindow(list, selected);
    }

    public bool HasUnsavedChanges => Tabs.Any(tab => tab.HasUnsavedChanges);

    public async Task<bool> TryFinishEditingAsync()
    {
        var finished = true;
        // A snapshot is iterated because awaiting may change Tabs. Every tab is asked, and the
        // last one that cannot finish is left selected.
        foreach (var tab in Tabs.ToList())
            if (!await tab.TryFinishEditingAsync())
            {
                finished = false;
                SelectedTab = tab;
            }

        return finished;
    }

    private async Task CloseTabsAsync(IReadOnlyList<MainViewModel> tabs)
    {
        foreach (var tab in tabs)
        {
            // A tab that cannot finish stays open and becomes selected, while the remaining tabs
            // are still processed.
            if (!await tab.TryFinishEditingAsync())
            {
                SelectedTab = tab;
                continue;
            }

            Tabs.Remove(tab);
            tab.OnWindowClosed();
        }
    }

    private void OnTabsChanged()
    {
        foreach (var tab in Tabs)
            tab.OnTabsChanged();
    }

    [SuppressMessage("ReSharper", "HeapView.DelegateAllocation")]
    public void OnWindowClosed()
    {
        foreach (var tab in Tabs)
            tab.OnWindowClosed();
    }

    private MainViewModel CreateTab(string? folder, IReadOnlyCollection<string>? select = null)
    {
        var vm = _createTab();
        vm.Window = this;
        if (folder is not null)
            vm.NavigateTo(folder, select);
        return vm;
    }

    partial void OnSelectedTabChanged(MainViewModel? oldValue, MainViewModel? newValue)
    {
        // With no previous tab, nothing is handed over and the new tab is only marked selected.
        if (oldValue is not null)
        {
            oldValue.IsSelectedTab = false;
            oldValue.QuickLook.IsOpen = false;
            newValue!.TakePanesFrom(oldValue);
            newValue.ShowToolbar = oldValue.ShowToolbar;
            newValue.ShowTagsColumn = oldValue.ShowTagsColumn;
            newValue.ShowHiddenItems = oldValue.ShowHiddenItems;
        }

        newValue!.IsSelectedTab = true;
    }
}
