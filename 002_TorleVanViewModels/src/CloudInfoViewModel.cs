using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>Backs the pane that shows a cloud folder's status and how to find its settings.</summary>
public sealed partial class CloudInfoViewModel : ViewModelBase
{
    private readonly IPlatformService platform;
    private readonly RootLocation cloud;
    /// <summary>
    /// Holds the first refresh so that every caller of EnsureCheckedAsync awaits the same check
    /// instead of starting another.
    /// </summary>
    private Task? _first;

    public CloudInfoViewModel(IPlatformService platform, RootLocation cloud)
    {
        this.platform = platform;
        this.cloud = cloud;
    }

    /// <summary>How long <see cref="ChangeAsync"/> keeps checking before giving up.</summary>
    public TimeSpan SettleTime { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>How long <see cref="ChangeAsync"/> waits between checks.</summary>
    public TimeSpan SettleInterval { get; init; } = TimeSpan.FromSeconds(2);

    public RootLocation Cloud => cloud;
    public string Name => cloud.DisplayName;
    public FileIcon Icon => FileTypes.GetIcon(cloud.Kind);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(SyncText), nameof(AppText), nameof(Message), nameof(Provider),
        nameof(IsNotConnected), nameof(CanConnect), nameof(CanDisconnect), nameof(WarningText), nameof(ConnectText),
        nameof(ManageHint))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(DisconnectCommand))]
    public partial CloudStatus? Status { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(CanConnect), nameof(CanDisconnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(DisconnectCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial string? Error { get; private set; }

    public string Provider => Status?.Provider ?? Name;

    /// <summary>Whether the warning banner shows: the status is known and neither connected nor moved.</summary>
    public bool IsNotConnected => Status is { Connection: not (CloudConnection.Connected or CloudConnection.MovedElsewhere) };

    /// <summary>
    /// A null status, or any connection not named here, reads "Checking…" only while a refresh is
    /// running; once it ends with no status it reads "Unknown".
    /// </summary>
    public string StatusText => Status?.Connection switch
    {
        CloudConnection.Connected => "Connected",
        CloudConnection.Disconnected => "Not connected",
        CloudConnection.SignInRequired => "Sign-in required",
        CloudConnection.NotInstalled => Provider + " isn't installed",
        _ => IsBusy ? "Checking…" : "Unknown",
    };

    /// <summary>
    /// Sync errors take precedence over the connection state, so a disconnected cloud that still
    /// reports errors shows the error count. For example, 1234 errors reads "1,234 items couldn't
    /// sync".
    /// </summary>
    public string SyncText => Status is { } status ? status switch
    {
        { SyncErrors: > 0 } => status.SyncErrors == 1 ? "1 item couldn't sync" : $"{status.SyncErrors:N0} items couldn't sync",
        { IsConnected: false } => "Not syncing",
        { IsUpdating: true } => "Updating…",
        _ => "Up to date",
    } : string.Empty;

    public string AppText => Status?.AppName is { } app
        ? app + (Status.IsAppRunning ? " is running" : " isn't running")
        : string.Empty;

    public string? Message => Status?.Message;

    /// <summary>The warning banner's text; <see langword="null"/> while the banner is hidden.</summary>
    public string? WarningText => IsNotConnected ? (StatusText + ". " + Message).Trim() : null;

    public string ManageHint => Status?.AppName is { } app
        ? $"Connect starts {app}; Disconnect quits it (the folder stays, without syncing). " +
            $"To sign in with another account or remove this one, use {app}'s own settings."
        : string.Empty;

    /// <summary>"Sign in" when the cloud needs an account, which the button handles too.</summary>
    public string ConnectText => Status?.Connection is CloudConnection.SignInRequired
        ? "Sign in"
        : "Connect";

    public bool CanConnect => !IsBusy && Status?.Connection is
        CloudConnection.Disconnected or CloudConnection.SignInRequired;

    public bool CanDisconnect => !IsBusy && Status is { IsConnected: true, CanDisconnect: true };

    /// <summary>Reports whether the cloud is there, the first time anyone asks.</summary>
    public Task EnsureCheckedAsync() => _first ??= RefreshAsync();

    /// <summary>Reports whether the cloud is there.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // A failed check leaves the previous Status in place and only sets Error, so the pane
            // goes on showing the last known state.
            Status = await platform.GetCloudStatusAsync(cloud).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs <paramref name="change"/>, then rechecks until the cloud has settled in the state that
    /// was asked for — the app changes its mind while it syncs, so reading once shows the same
    /// stale status as before.
    /// </summary>
    private async Task ChangeAsync(Func<RootLocation, Task> change, bool connected)
    {
        // This clears only errors from earlier runs. A refresh that fails during the loop below
        // sets Error again and leaves it set.
        Error = null;
        try
        {
            await change(cloud).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Error = ex.Message;
            // When the change itself throws, the loop is skipped and the status is not read again.
            return;
        }

        // With the defaults this gives about ten checks, one every 2 seconds across 20 seconds.
        // Because it is a do-while, at least one check always runs, even when SettleTime is zero.
        var until = DateTime.UtcNow + SettleTime;
        do
        {
            // The wait comes before the first check, because a read made straight after the change
            // returns the stale status.
            await Task.Delay(SettleInterval).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
        }
        while ((Status?.IsConnected ?? false) != connected && DateTime.UtcNow < until);
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private Task Connect() => ChangeAsync(platform.ConnectCloudAsync, connected: true);

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private Task Disconnect() => ChangeAsync(platform.DisconnectCloudAsync, connected: false);
}
