using System.IO;
using TorleVan.Core.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>Shows whether TorleVan is the default viewer for supported files, and lets the person make it the default or give it back to the system's own viewer.</summary>
public sealed partial class DefaultFileViewerViewModel : ViewModelBase
{
    private readonly IDefaultFileViewer _viewer;
    private readonly IDialogService _dialogs;

    public DefaultFileViewerViewModel(IDefaultFileViewer viewer, IDialogService dialogs)
    {
        _viewer = viewer;
        _dialogs = dialogs;
        // Reads the state once at construction so IsDefault is right before the first command
        // runs.
        Refresh();
    }

    /// <summary>Whether TorleVan is what opens a supported file.</summary>
    [ObservableProperty] public partial bool IsDefault { get; private set; }

    public bool CanBecomeDefault => _viewer.CanBecomeDefault;
    public string SystemViewerName => _viewer.SystemViewerName;

    /// <summary>Reads again whether TorleVan is the default; an answer that can't be read counts as no. Called after every change the person makes here.</summary>
    public void Refresh()
    {
        // Only IOException is turned into "not default"; any other exception from the check still
        // propagates.
        try { IsDefault = _viewer.IsDefault(); }
        catch (IOException) { IsDefault = false; }
    }

    [RelayCommand]
    private async Task Toggle()
    {
        // Restoring needs no confirmation, while making TorleVan the default asks first.
        if (IsDefault) RestoreSystemDefault();
        else await MakeDefault();
    }

    [RelayCommand]
    private async Task MakeDefault()
    {
        // A declined confirmation returns before Refresh, so nothing is re-read.
        if (!await _dialogs.ConfirmAsync(MenuWording.MakeDefaultViewer(_viewer.SystemViewerName))) return;
        try { _viewer.MakeDefault(); }
        catch (IOException ex) { _dialogs.ShowNotice(new Notice(MenuWording.DefaultViewerNotMade, MenuWording.DefaultViewerNotMadeHelp(ex.Message))); }
        // Runs whether or not the change failed, so IsDefault shows what the system actually
        // reports afterwards.
        Refresh();
    }

    [RelayCommand]
    private void RestoreSystemDefault()
    {
        try { _viewer.RestoreSystemDefault(); }
        catch (IOException ex) { _dialogs.ShowNotice(new Notice(MenuWording.DefaultViewerNotRestored(_viewer.SystemViewerName), MenuWording.DefaultViewerNotRestoredHelp(ex.Message))); }
        Refresh();
    }
}
