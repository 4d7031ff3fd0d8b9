using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>Backs the dialog for connecting to a server.</summary>
public sealed partial class ConnectToServerViewModel : ObservableObject
{
    public ConnectToServerViewModel(IReadOnlyList<string> recentServers)
    {
        RecentServers = new ObservableCollection<string>(recentServers);
        // The most recent server is entered already. With no history the field starts at the bare
        // scheme, which Problem does not flag.
        Address = recentServers.Count > 0 ? recentServers[0] : "smb://";
    }

    public string Title => "Connect to Server";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string address = string.Empty;

    public ObservableCollection<string> RecentServers { get; }
    public bool HasRecentServers => RecentServers.Count > 0;

    [ObservableProperty]
    private string? selectedRecentServer;

    /// <summary>Whether the list was emptied before the dialog closed.</summary>
    public bool ClearedRecentServers { get; private set; }

    public ServerAddress? Result { get; private set; }

    /// <summary>What needs fixing about <see cref="Address"/>, or <see cref="string.Empty"/>.</summary>
    public string Problem => IsUnfinished(Address) || ServerAddress.Parse(Address) is not null
        ? string.Empty
        : "Type a server's address, such as smb://server/share.";

    public event EventHandler? CloseRequested;

    /// <summary>Notifies the view that the recent-servers list was emptied, so it can say so to its owner.</summary>
    public event EventHandler? RecentServersCleared;

    /// <summary>
    /// Connect can run only when Address parses, so Result is never null after Connect.
    /// </summary>
    private bool CanConnect() => ServerAddress.Parse(Address) is not null;

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private void Connect()
    {
        Result = ServerAddress.Parse(Address);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ConnectTo(string? server)
    {
        // Entries that don't parse are ignored, and the dialog stays open.
        if (server is null || ServerAddress.Parse(server) is not { } address)
        {
            return;
        }

        Result = address;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ClearRecentServers()
    {
        RecentServers.Clear();
        // Remains true for the rest of the dialog's life, even though the list cannot be filled
        // again from here.
        ClearedRecentServers = true;
        OnPropertyChanged(nameof(HasRecentServers));
        RecentServersCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Nothing's been typed, or someone's stopped at the scheme — not a mistake to flag yet.</summary>
    private static bool IsUnfinished(string text)
    {
        var typed = text.Trim();
        return typed.Length is 0 || ServerAddress.Schemes.Any(scheme => typed.Equals(scheme + "://", StringComparison.OrdinalIgnoreCase));
    }

    partial void OnAddressChanged(string value)
    {
        // Typing anything other than the selected entry clears the selection, so choosing that
        // same entry again fires a change. The inequality check keeps the assignment in
        // OnSelectedRecentServerChanged from clearing the selection it came from.
        if (SelectedRecentServer is not null && SelectedRecentServer != value)
        {
            SelectedRecentServer = null;
        }
    }

    partial void OnSelectedRecentServerChanged(string? value)
    {
        if (value is not null)
        {
            Address = value;
        }
    }
}
