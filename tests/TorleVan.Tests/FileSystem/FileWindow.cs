using Microsoft.Extensions.DependencyInjection;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.FileSystem;
using TorleVan.Tests.ViewModels;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Files;

/// <summary>
/// A window joined as the composition root joins it, over the real file services and a temporary
/// folder; the clipboard holds what it is given, the dialogs answer as told and the tags are what Tags gives.
/// </summary>
public sealed class FileWindow : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("torlevan-fs-").FullName;
    public MainViewModel Main { get; }
    public List<string> Clipboard { get; } = [];
    public bool Cut { get; set; }
    public NameConflictAnswer Answer { get; set; }
    public Func<string, IReadOnlyList<FileTag>> Tags { get; set; } = _ => [];
    public List<Confirmation> Asked { get; } = [];
    public bool Confirms { get; set; } = true;

    public FileWindow(IFileOperationService? operations = null)
    {
        AppSettings settings = new();
        var services = new ServiceCollection().AddTorleVanViewModels(askAi: false);
        services.AddSingleton<IFileSystemService>(new RecordedTrashFileSystemService(
            new FileSystemService(), Path(".trash"), new TrashRecord(Path(".trash.json"))));
        services.AddSingleton(operations ?? new FileOperationService());
        services.AddSingleton(Fake<ISettingsService>.Of(("Load", _ => settings), ("Save", a => settings = (AppSettings)a[0]!)));
        services.AddSingleton(Fake<IClipboardService>.Of(
            ("GetFilesAsync", _ => Task.FromResult<IReadOnlyList<string>>([.. Clipboard])),
            ("AreFilesCutAsync", _ => Task.FromResult(Cut))));
        services.AddSingleton(Fake<IDialogService>.Of(
            ("ConfirmAsync", a => { Asked.Add((Confirmation)a[0]!); return Task.FromResult(Confirms); }),
            ("AskNameConflictAsync", a => { ((NameConflictViewModel)a[0]!).ChooseCommand.Execute(Answer); return Task.CompletedTask; })));
        services.AddSingleton(Fake<IPlatformService>.Of());
        services.AddTransient(provider => ActivatorUtilities.CreateInstance<FileListViewModel>(provider, Fake<ITagService>.Of(("GetTags", a => Tags((string)a[0]!)))));
        services.AddSingleton(Fake<IThemeService>.Of());
        services.AddSingleton(Fake<IPreviewService>.Of());
        services.AddSingleton(Fake<ITextFileService>.Of());
        Main = services.BuildServiceProvider().GetRequiredService<MainViewModel>();
    }

    public string Path(string relative) => System.IO.Path.Combine(Folder, relative);

    public string File(string relative, string text = "")
    {
        string path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Opens the folder in the window, with the given items selected.</summary>
    public async Task OpenAsync(string relative, params string[] select)
    {
        Directory.CreateDirectory(Path(relative));
        Main.NavigateTo(Path(relative));
        await Main.FileList.LoadAsync(Path(relative), [.. select.Select(Path)]);
    }

    public FileItemViewModel Item(string name) => Main.FileList.Items.Single(item => item.Name == name);

    public void Dispose()
    {
        Main.OnWindowClosed();
        Directory.Delete(Folder, true);
    }
}
