using System.ComponentModel;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

public sealed partial class WelcomeViewModel : ViewModelBase
{
    private readonly MainViewModel _tab;
    private readonly IPlatformService _platform;
    private readonly ISettingsService _settings;
    private bool _openedFullDiskAccessSettings;

    public WelcomeViewModel(
        MainViewModel tab, IPlatformService platform, ISettingsService settings,
        IReadOnlyList<WelcomeKeyViewModel> keys, bool offersFullDiskAccess)
    {
        _tab = tab;
        _platform = platform;
        _settings = settings;
        Keys = keys;
        OffersFullDiskAccess = offersFullDiskAccess;
        // The tab outlives the tour, so these handlers keep this object reachable until Closed
        // removes them; Closed must run or the tour leaks and keeps raising changes.
        _tab.PropertyChanged += OnTabChanged;
        _tab.Preview.PropertyChanged += OnPreviewChanged;
    }

    /// <summary>
    /// The tour is shown <b>once ever</b>, and only on a first launch: not under self-test,
    /// not once it has been shown, not after an update check has been remembered, and not
    /// when there are saved windows to restore.
    /// </summary>
    public static bool ShouldShowAtStartup(AppSettings saved, bool selfTest) =>
        !selfTest && !saved.ShowedWelcome && !saved.LastUpdateCheck.HasValue
        && saved.SavedWindows.Count == 0;

    /// <summary>
    /// Called when the tour reaches the user, and remembered at once rather than on closing,
    /// so a window that dies without its Closed event still doesn't bring it back.
    /// </summary>
    public void Shown() => _settings.Save(_settings.Load() with { ShowedWelcome = true });

    // ------------------------------------------------- Try the keyboard

    public IReadOnlyList<WelcomeKeyViewModel> Keys { get; }

    public int TriedCount => Keys.Count(key => key.IsTried);

    /// <summary>Fires the key at <paramref name="index"/> once.</summary>
    public void Try(int index)
    {
        // The unsigned cast folds a negative index into the same bounds test, so -1 is ignored
        // rather than thrown on.
        if ((uint)index >= (uint)Keys.Count || Keys[index].IsTried)
        {
            return;
        }
        // TriedCount is computed, not stored, so it has to be announced by hand after each new
        // try; a repeated try returns early and announces nothing.
        Keys[index].Try();
        OnPropertyChanged(nameof(TriedCount));
    }

    // ------------------------------------------------- View options
    //
    // These pass straight through to the tab's own settings, so a change here is a change
    // there, and a change there is announced here too.

    public bool IsSystemTheme
    {
        get => _tab.IsSystemTheme;
        set => _tab.IsSystemTheme = value;
    }

    public bool IsLightTheme
    {
        get => _tab.IsLightTheme;
        set => _tab.IsLightTheme = value;
    }

    public bool IsDarkTheme
    {
        get => _tab.IsDarkTheme;
        set => _tab.IsDarkTheme = value;
    }

    public bool ShowPreviewPane
    {
        get => _tab.Preview.IsOpen;
        set => _tab.Preview.IsOpen = value;
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        // One Theme change can flip all three flags at once, so all three are raised together
        // rather than just the one that was set.
        if (e.PropertyName != nameof(MainViewModel.Theme))
        {
            return;
        }
        OnPropertyChanged(nameof(IsSystemTheme));
        OnPropertyChanged(nameof(IsLightTheme));
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    private void OnPreviewChanged(object? sender, PropertyChangedEventArgs e)
    {
        // nameof yields only the last member name, "IsOpen", which is what the preview object
        // raises.
        if (e.PropertyName == nameof(MainViewModel.Preview.IsOpen))
        {
            OnPropertyChanged(nameof(ShowPreviewPane));
        }
    }

    // ------------------------------------------------- Full Disk Access

    /// <summary>Whether the tour has anything to say about Full Disk Access at all.</summary>
    public bool OffersFullDiskAccess { get; }

    /// <summary>Whether the grant is held. Unknown until the probe has run once.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsFullDiskAccess), nameof(ShowsFullDiskAccessOn))]
    public partial bool? HasFullDiskAccess { get; private set; }

    /// <summary>Known to lack the grant.</summary>
    public bool NeedsFullDiskAccess => OffersFullDiskAccess && HasFullDiskAccess == false;

    /// <summary>
    /// Both flags stay false while HasFullDiskAccess is null, so nothing is claimed before the
    /// first probe.
    /// </summary>
    public bool ShowsFullDiskAccessOn => OffersFullDiskAccess && HasFullDiskAccess == true;

    /// <summary>Asks the platform again whether the grant is held.</summary>
    public async Task CheckFullDiskAccessAsync()
        => HasFullDiskAccess = await Task.Run(_platform.HasFullDiskAccess);

    /// <summary>
    /// Opens the system panel where the grant is given, and remembers that it was visited.
    /// </summary>
    [RelayCommand]
    private void OpenFullDiskAccessSettings()
    {
        // Set before opening the panel, so a visit counts even if the panel fails to open, and a
        // later close then leaves prompts on.
        _openedFullDiskAccessSettings = true;
        _platform.TryOpenFullDiskAccessSettings();
    }

    // ------------------------------------------------- Closing

    /// <summary>Asked to close.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Done() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Stops listening to the tab. A user who shut the tour while lacking Full Disk Access,
    /// and never opened its settings from here, is not asked about it again.
    /// </summary>
    public void Closed(bool byUser = true)
    {
        _tab.PropertyChanged -= OnTabChanged;
        _tab.Preview.PropertyChanged -= OnPreviewChanged;
        // A close not made by the user, or one made before the probe has run, never turns prompts
        // off.
        if (byUser && NeedsFullDiskAccess && !_openedFullDiskAccessSettings)
        {
            _settings.Save(_settings.Load() with { SkipFullDiskAccessPrompt = true });
        }
    }
}
