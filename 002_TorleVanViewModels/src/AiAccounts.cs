using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>One service in settings: a key to paste, where to get it, and the model to use.</summary>
public sealed partial class AiAccountViewModel : ObservableObject, IDisposable
{
    private readonly AiConnections _connections;
    private readonly Action<string> _openLink;
    private readonly Func<Confirmation, Task<bool>> _confirm;
    private readonly CancellationTokenSource _closing = new();

    // Whether the model list has been asked for — by opening Model. Asked for once per connection.
    private bool _modelsLoaded;

    // Filling the box in from the service is not a choice to keep; choosing is.
    private bool _showingModels;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status))]
    public partial string? Activity { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Status), nameof(IsNotConnected))]
    public partial bool IsConnected { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string _key = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand), nameof(DisconnectCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    public partial bool IsListing { get; private set; }

    [ObservableProperty]
    public partial string? Problem { get; private set; }

    public AiAccountViewModel(AiConnections connections, AiProviderKind kind, Action<string> openLink,
                              Func<Confirmation, Task<bool>> confirm)
    {
        _connections = connections;
        _openLink = openLink;
        _confirm = confirm;
        Kind = kind;
        Name = connections.Provider(kind).Name;
        // Starts from whatever connection is already stored for this service.
        Refresh();
    }

    public AiProviderKind Kind { get; }

    public ObservableCollection<AiModelChoice> Models { get; } = new();

    [ObservableProperty]
    private AiModelChoice? _selectedModel;

    public string Name { get; }

    /// <summary>Raised when this account becomes connected, so the owner can bring it to the front.</summary>
    public event EventHandler? Connected;

    /// <summary>Raised when this account becomes disconnected, for the same reason.</summary>
    public event EventHandler? Disconnected;

    public string Status => Activity ?? (IsConnected
        ? _connections.IsSessionOnly(Kind) ? "Connected until TorleVan quits" : "Connected"
        : "Not connected");

    public bool IsNotConnected => !IsConnected;

    /// <summary>Where to create a key.</summary>
    public string KeyPage => KeyPageFor(Kind);

    // The page at each service where a key is created.
    public static string KeyPageFor(AiProviderKind kind) =>
        kind switch
        {
            AiProviderKind.Claude => "https://console.anthropic.com/settings/keys",
            AiProviderKind.OpenAi => "https://platform.openai.com/api-keys",
            AiProviderKind.Gemini => "https://aistudio.google.com/apikey",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

    [RelayCommand]
    private void OpenKeyPage()
    {
        try
        {
            _openLink(KeyPage);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // The address is shown without its scheme so it reads as something to type.
            Problem = "Couldn't open your browser. Go to " + KeyPage.Replace("https://", "") + " yourself.";
        }
    }

    private bool CanConnect() => !IsBusy && !string.IsNullOrWhiteSpace(Key);

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        IsBusy = true;
        Activity = "Connecting…";
        Problem = null;
        try
        {
            // What this service can use.
            var models = await _connections.ConnectAsync(Kind, Key, _closing.Token);
            // The key is cleared only once the connection succeeds, so a failed attempt leaves it
            // in the box to correct.
            Key = "";
            // The connect call already returned the list, so opening Model needn't ask the service
            // a second time.
            _modelsLoaded = true;
            Activity = null;
            Refresh(models);
            Connected?.Invoke(this, EventArgs.Empty);
        }
        catch (AiException ex)
        {
            Problem = ex.Message;
        }
        catch (AiKeyStoreException ex)
        {
            Problem = ex.Message;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Also cleared here so an error or cancel never leaves "Connecting…" in Status.
            Activity = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Not allowed while listing, so the key isn't removed under a model request still in flight.
    /// </summary>
    private bool CanDisconnect() => !IsBusy && !IsListing;

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private async Task DisconnectAsync()
    {
        IsBusy = true;
        Problem = null;
        try
        {
            // Forgetting a key is asked about first.
            if (!await _confirm(new Confirmation(
                    "Disconnect " + Name + "?",
                    "The key is deleted from this computer. To use " + Name + " again, paste the key again or create a new one.",
                    "Disconnect", IsDestructive: false)))
                return;

            Activity = "Disconnecting…";
            await _connections.DisconnectAsync(Kind, _closing.Token);
            // A later connection must ask for its models afresh.
            _modelsLoaded = false;
            Activity = null;
            Refresh();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
        catch (AiKeyStoreException ex)
        {
            Problem = ex.Message;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Activity = null;
            IsBusy = false;
        }
    }

    /// <summary>Asks the service what it offers. Asked for once per connection, when Model is opened rather
    /// than when the connection is made. The current choice is always among the listed models.</summary>
    public async Task LoadModelsAsync()
    {
        // Nothing is listed while connecting or disconnecting, nor before a connection exists.
        if (_modelsLoaded || !IsConnected || IsBusy || IsListing) return;
        // Set before the await so a second open while listing doesn't ask again; every failure
        // path below clears it so the next open retries.
        _modelsLoaded = true;
        IsListing = true;
        Problem = null;
        try
        {
            Refresh(await _connections.ListModelsAsync(Kind, _closing.Token));
        }
        catch (AiException ex)
        {
            _modelsLoaded = false;
            Problem = ex.Message;
        }
        catch (AiKeyStoreException ex)
        {
            _modelsLoaded = false;
            Problem = ex.Message;
        }
        catch (OperationCanceledException)
        {
            _modelsLoaded = false;
        }
        finally
        {
            IsListing = false;
        }
    }

    private void Refresh(IReadOnlyList<AiModel>? listed = null)
    {
        var model = _connections.ModelFor(Kind);
        // Raised while Refresh sets SelectedModel, so OnSelectedModelChanged doesn't write the
        // stored model back as if the user had picked it.
        _showingModels = true;
        try
        {
            IsConnected = model is not null;
            // Raised again even if IsConnected didn't change, since session-only status can differ
            // after connecting.
            OnPropertyChanged(nameof(Status));

            // What the service offers is what is offered: the same list whether it was just asked of the
            // service or remembered from an earlier question. The chosen model is among them whatever else
            // they say.
            var choices = model is null
                ? new List<AiModelChoice>()
                : (listed?.Select(AiModelChoice.For) ?? Models).Append(new AiModelChoice(model, model))
                    .DistinctBy(m => m.Id).OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
            // Compared first so an unchanged list leaves the collection alone; clearing and
            // refilling would make a bound picker drop and re-raise its selection for nothing.
            if (!choices.SequenceEqual(Models))
            {
                Models.Clear();
                foreach (var choice in choices) Models.Add(choice);
            }

            // Null when not connected, because the list is then empty.
            SelectedModel = Models.FirstOrDefault(m => m.Id == model);
        }
        finally
        {
            // Reset in finally so a throw partway through can't leave user choices ignored for
            // good.
            _showingModels = false;
        }
    }

    public void Dispose()
    {
        // Cancels any connect, disconnect or listing still running; each catches the cancellation
        // and ends quietly.
        _closing.Cancel();
        _closing.Dispose();
    }

    partial void OnSelectedModelChanged(AiModelChoice? value)
    {
        // Only a user's pick while connected is saved; a null selection, as when the list empties
        // on disconnect, changes nothing.
        if (_showingModels || value is null || !IsConnected) return;
        _connections.SetModel(Kind, value.Id);
    }
}

/// <summary>A model to choose, shown by what it is called rather than by its code name.</summary>
public sealed record AiModelChoice(string Id, string Label)
{
    private const int MaxLabel = 60;

    public static AiModelChoice For(AiModel model)
    {
        // A long or multi-line name is kept to one short line.
        var label = model.DisplayName?.ReplaceLineEndings(" ").Trim();
        return new AiModelChoice(model.Id,
            string.IsNullOrEmpty(label) ? model.Id
            : label.Length > MaxLabel ? label[..(char.IsHighSurrogate(label[MaxLabel - 1]) ? MaxLabel - 1 : MaxLabel)] + "…"
            : label);
    }

    public override string ToString() => Label;
}

/// <summary>One folder it has been allowed to look inside, which can be forgotten.</summary>
public sealed partial class AllowedFolderViewModel
{
    public AllowedFolderViewModel(AiAllowedFolder folder, AiFolderPermissions permissions)
    {
        Folder = folder;
        _permissions = permissions;
    }

    private readonly AiFolderPermissions _permissions;

    public AiAllowedFolder Folder { get; }

    public string Path => Folder.Path;

    public string Details => (Folder.Level == FolderContextLevel.NamesAndText ? "Names and text of documents" : "Names only")
        + " · allowed " + Folder.Allowed.LocalDateTime.ToShortDateString();

    /// <summary>
    /// Only tells the permissions to forget; removing this entry from any list is up to whoever
    /// shows it.
    /// </summary>
    [RelayCommand]
    private void Forget() => _permissions.Forget(Folder.Path);
}
