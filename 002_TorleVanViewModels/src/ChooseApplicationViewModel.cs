using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>Backs the dialog for choosing another application to open a file with.</summary>
public sealed partial class ChooseApplicationViewModel : ObservableObject
{
    private readonly Func<Task<string?>> _browse;

    /// <param name="filePath">The file to open.</param>
    /// <param name="apps">The applications offered for it; the default one starts chosen.</param>
    /// <param name="browse">Asks for an application that is not among them; null when none is picked.</param>
    public ChooseApplicationViewModel(string filePath, IReadOnlyList<ApplicationInfo> apps, Func<Task<string?>> browse)
    {
        CurrentFilePath = filePath;
        CurrentFileName = Path.GetFileName(filePath);
        Apps = apps;
        _browse = browse;
        SelectedApp = apps.FirstOrDefault(app => app.IsDefault);
    }

    public string CurrentFileName { get; }
    public string CurrentFilePath { get; }
    public IReadOnlyList<ApplicationInfo> Apps { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAppSelected))]
    [NotifyCanExecuteChangedFor(nameof(JustOnceCommand), nameof(AlwaysCommand))]
    public partial ApplicationInfo? SelectedApp { get; set; }

    public bool IsAppSelected => SelectedApp is not null;

    /// <summary>The application chosen when the dialog closed, or null when it was cancelled.</summary>
    public string? ChosenApplication { get; private set; }

    /// <summary>Whether the chosen application is to open files like this from now on.</summary>
    public bool MakesDefault { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand(CanExecute = nameof(IsAppSelected))]
    private void JustOnce() => Close(SelectedApp!.Path, always: false);

    [RelayCommand(CanExecute = nameof(IsAppSelected))]
    private void Always() => Close(SelectedApp!.Path, always: true);

    [RelayCommand]
    private void Cancel() => Close(null, always: false);

    [RelayCommand]
    private async Task BrowseAsync()
    {
        // An application picked from disk opens the file this once.
        if (await _browse() is { } picked) Close(picked, always: false);
    }

    private void Close(string? application, bool always)
    {
        ChosenApplication = application;
        MakesDefault = always;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
