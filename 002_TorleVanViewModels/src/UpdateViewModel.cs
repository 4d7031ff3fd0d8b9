using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// Contains the logic of the Update window.
/// </summary>
public partial class UpdateViewModel : ViewModelBase
{
    private readonly IUpdateService _updates;
    private readonly ISettingsService _settings;
    private readonly IPlatformService _platform;
    private readonly UpdateState _state;

    /// <summary>
    /// Creates a view model.
    /// </summary>
    /// <param name="updates">Looks for updates.</param>
    /// <param name="settings">Where the check for updates setting is saved.</param>
    /// <param name="platform">Opens the download and the release notes.</param>
    /// <param name="state">The knowledge about the updates.</param>
    /// <param name="found">The update to show, if one was already found.</param>
    public UpdateViewModel(IUpdateService updates, ISettingsService settings, IPlatformService platform, UpdateState state, UpdateInfo? found = null)
    {
        _updates = updates;
        _settings = settings;
        _platform = platform;
        _state = state;
        CheckAutomatically = settings.Load().CheckForUpdatesAutomatically;
        Latest = found;
    }

    // The current version of TorleVan.
    public Version CurrentVersion => _state.CurrentVersion;

    /// <summary>
    /// The newest version, found by the last check for updates, if any.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsRequired))]
    [NotifyPropertyChangedFor(nameof(CanSkip))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(Message))]
    public partial UpdateInfo? Latest { get; private set; }

    // True while looking for updates.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsRequired))]
    [NotifyPropertyChangedFor(nameof(CanSkip))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(Message))]
    [NotifyPropertyChangedFor(nameof(DismissText))]
    public partial bool IsChecking { get; private set; }

    /// <summary>
    /// Why the check for updates failed, to show to the user, if it failed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(IsRequired))]
    [NotifyPropertyChangedFor(nameof(CanSkip))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(Message))]
    public partial string? Error { get; private set; }

    /// <summary>
    /// Hidden while checking, so the buttons don't act on the result of an earlier check.
    /// </summary>
    public bool IsUpdateAvailable => !IsChecking && _state.IsNewer(Latest);

    // True when the update must be installed.
    public bool IsRequired => !IsChecking && _state.IsRequiredBy(Latest);

    // True when it is OK to skip the update: there is one, and it is optional.
    public bool CanSkip => IsUpdateAvailable && !IsRequired;

    // True when there is no later version to install.
    public bool IsDone => !IsChecking && !IsUpdateAvailable;

    // The text of the button that closes the window.
    public string DismissText => IsChecking ? "Cancel" : "OK";

    // The details of the last error, to report a bug.
    [ObservableProperty]
    public partial string? ErrorDetails { get; private set; }

    public string Title
    {
        get
        {
            if (IsChecking)
                return "Checking for updates…";

            // The !IsChecking test is always true here, since the check above already returned.
            if (_state.IsOverdueBy(Latest) && !IsChecking)
                return "TorleVan " + Text(CurrentVersion) + " is no longer supported";

            if (IsRequired)
                return "Please update TorleVan";

            return IsUpdateAvailable ? "A new version of TorleVan is available!" : Error == null ? "You're up to date!" : "Can't check for updates";
        }
    }

    public string Message
    {
        get
        {
            if (IsChecking)
                return "You have TorleVan " + Text(CurrentVersion) + ".";

            if (!IsUpdateAvailable)
                return Error ?? "TorleVan " + Text(CurrentVersion) + " is the newest version.";

            // Latest is not null here, because IsUpdateAvailable was true; an error still wins
            // over the offer, for example after the browser failed to open.
            var update = Latest!;
            if (Error != null)
                return Error;

            var available = "TorleVan " + Text(update.Version) + " is available";
            if (!IsRequired)
                return available + " — you have " + Text(CurrentVersion) + ". Download it now?";

            // Without a deadline, a required update is treated as already unsupported.
            if (update.RequiredBy is { } deadline)
            {
                return _state.IsOverdueBy(update)
                    ? $"{available}. This version ({Text(CurrentVersion)}) is no longer supported since {UpdateState.DateText(deadline)}: please download the new version."
                    : $"{available}. This version ({Text(CurrentVersion)}) is supported until {UpdateState.DateText(deadline)}: please download the new version before then.";
            }

            return available + ", and this version (" + Text(CurrentVersion) + ") is no longer supported. Please download the new version.";
        }
    }

    /// <summary>
    /// Whether to look for updates when the program starts.
    /// </summary>
    [ObservableProperty]
    public partial bool CheckAutomatically { get; set; }

    /// <summary>
    /// Loads the settings again before saving, so that other saved fields are kept and only this
    /// one changes.
    /// </summary>
    partial void OnCheckAutomaticallyChanged(bool value) =>
        _settings.Save(_settings.Load() with { CheckForUpdatesAutomatically = value });

    /// <summary>
    /// Tells the window to close.
    /// </summary>
    public event EventHandler? CloseRequested;

    // Looks for the newest version, and shows the result.
    public async Task CheckAsync()
    {
        IsChecking = true;
        Error = null;
        ErrorDetails = null;

        try
        {
            Latest = await _updates.GetLatestAsync();
            // The shared state gets the result too, so the rest of the program sees the same
            // update as this window.
            _state.Latest = Latest;

            // Remember when we last looked, and what we found, even when there is nothing to do.
            _settings.Save(_settings.Load() with
            {
                LastUpdateCheck = _state.Now,
                KnownUpdate = KnownUpdate.From(Latest)
            });
        }
        catch (IOException exception)
        {
            // Only IOException is caught; any other failure leaves the task faulted, with
            // IsChecking reset by finally.
            Error = "TorleVan couldn't reach updates.example. Check your internet connection, then try again.";
            ErrorDetails = exception.Message;
        }
        finally
        {
            // Reset last, so the derived texts are worked out once more with the final Latest and
            // Error.
            IsChecking = false;
        }
    }

    /// <summary>
    /// Opens the download of the newest version.
    /// </summary>
    [RelayCommand]
    private void Download()
    {
        var update = Latest;
        // The window stays open when the browser can't open, so the user can read the error.
        if (update is null || !TryOpen(update.Download, "to download it"))
            return;

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens what is new in the newest version.
    /// </summary>
    [RelayCommand]
    private void ShowReleaseNotes()
    {
        if (Latest is { } update)
            TryOpen(update.ReleaseNotes, "to read what's new");
    }

    /// <summary>
    /// Stops asking about this version.
    /// </summary>
    [RelayCommand]
    private void SkipThisVersion()
    {
        // A required update is never recorded as skipped, even though the window still closes.
        if (Latest is { } update && CanSkip)
            _settings.Save(_settings.Load() with { SkippedUpdateVersion = Text(update.Version) });

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    // Opens the address in the browser, or explains that it can't.
    private bool TryOpen(Uri address, string purpose)
    {
        try
        {
            _platform.OpenWithDefaultApplication(address.AbsoluteUri);
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            Error = $"TorleVan couldn't open your browser. Open {address.Host} yourself {purpose}.";
            ErrorDetails = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Tells whether it is time to look for updates when the program starts, without looking.
    /// </summary>
    /// <param name="settings">Where the last check is remembered.</param>
    /// <param name="now">The current time.</param>
    public static bool ShouldCheckAtStartup(ISettingsService settings, DateTimeOffset now)
    {
        var settingsValue = settings.Load();
        if (!settingsValue.CheckForUpdatesAutomatically)
            return false;

        // The first start only records the time, so the first automatic check happens a day later
        // rather than at once.
        if (settingsValue.LastUpdateCheck is not { } lastCheck)
        {
            settings.Save(settingsValue with { LastUpdateCheck = now });
            return false;
        }

        // A last check later than now means the clock went back, so it counts as due rather than
        // waiting until the clock catches up.
        return lastCheck > now || (now - lastCheck) >= TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Looks for updates when the program starts, without bothering anyone.
    /// </summary>
    /// <param name="updates">Looks for updates.</param>
    /// <param name="settings">Where the last check is remembered.</param>
    /// <param name="state">The knowledge about the updates being shared with the rest of the program.</param>
    /// <returns>The update to show, if there is a new version to install.</returns>
    public static async Task<UpdateInfo?> FindUpdateAtStartupAsync(IUpdateService updates, ISettingsService settings, UpdateState state)
    {
        state.Latest = settings.Load().KnownUpdate?.ToUpdateInfo();

        // A required update known from the last check is looked up again at every start, whatever
        // the setting or the time since the last check.
        if (!state.IsRequired && !ShouldCheckAtStartup(settings, state.Now))
            return null;

        try
        {
            state.Latest = await updates.GetLatestAsync();
            settings.Save(settings.Load() with
            {
                LastUpdateCheck = state.Now,
                KnownUpdate = KnownUpdate.From(state.Latest)
            });
        }
        catch (IOException)
        {
            // When offline with a required update known, the saved one is still shown; otherwise a
            // failed check stays silent.
            if (!state.IsRequired)
                return null;
        }

        if (state.IsRequired)
            return state.Latest;

        // A skipped version hides every update in the same series, not just that exact version.
        return state.IsNewRelease(state.Latest) && !IsSkipped(state.Latest, settings.Load().SkippedUpdateVersion)
            ? state.Latest
            : null;
    }

    // Tells whether the user said to stop asking about this version.
    private static bool IsSkipped(UpdateInfo update, string? skipped) =>
        Version.TryParse(skipped, out var skippedVersion) && UpdateState.Series(skippedVersion) == UpdateState.Series(update.Version);

    /// <summary>
    /// The version written into the program, for example <c>1.2.28+ab12cd</c>.
    /// A build of the program a few commits past its release is read as that release.
    /// </summary>
    public static Version ParseVersion(string? informationalVersion)
    {
        // Drops build metadata and prerelease text: "1.2.28+ab12cd" keeps "1.2.28". Unreadable or
        // null input gives 0.0.0.
        var core = informationalVersion?.Split('+', '-')[0];
        return Version.TryParse(core, out var parsed) ? UpdateState.Normalize(parsed) : new Version(0, 0, 0);
    }

    // Shows a version to the user.
    private static string Text(Version version) => UpdateState.Text(version);
}
