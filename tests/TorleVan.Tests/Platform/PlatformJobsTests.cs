using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.FileSystem;
using TorleVan.Infrastructure.Platform;
using TorleVan.Infrastructure.Previews;
using TorleVan.Infrastructure.Tags;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Platform;

/// <summary>These tests change HOME, so they run alone.</summary>
[CollectionDefinition("temporary HOME", DisableParallelization = true)]
public sealed class TemporaryHomeCollection;

/// <summary>
/// The Linux platform's jobs through MainViewModel, joined to the real services as the app joins
/// them, on a temporary HOME: trash and restore, empty trash, a tag's folder, Open with, cut and paste.
/// </summary>
[Collection("temporary HOME")]
public sealed class PlatformJobsTests : IDisposable
{
    /// <summary>
    /// Every test instance gets its own root, and the home folder, trash record and settings file
    /// all live under it, so Dispose can remove everything with one delete.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torlevan-platform").FullName;
    /// <summary>
    /// The old HOME and PATH are kept so Dispose can put them back; PATH is changed by the
    /// script-opening test.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string _documents;
    private readonly ServiceProvider _services;
    private readonly PlatformService _platform;
    private readonly MainViewModel _main;

    public PlatformJobsTests()
    {
        var home = Path.Combine(_root, "home");
        _documents = Directory.CreateDirectory(Path.Combine(home, "Documents")).FullName;
        // HOME is set before any service is built, so whatever the services derive from it lands
        // in the temporary folder.
        Environment.SetEnvironmentVariable("HOME", home);
        // With these variables cleared, the XDG fallbacks under HOME apply (data under
        // .local/share) instead of the settings of the machine running the tests.
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CURRENT_DESKTOP" })
            Environment.SetEnvironmentVariable(name, null);

        // One TrashRecord instance goes both to the platform service and to
        // RecordedTrashFileSystemService, so both of them read and write the same record file.
        var record = new TrashRecord(Path.Combine(_root, "trash.json"));
        _platform = new PlatformService(record);
        var tags = new LinuxTagService();
        // The file system is layered: the tag-folder service wraps the recorded-trash service,
        // which wraps the plain one. A single LinuxTagService instance is shared by the tag
        // service, the tag folders and the file operations.
        _services = new ServiceCollection()
            .AddTorleVanViewModels(askAi: false)
            .AddSingleton<IPlatformService>(_platform)
            .AddSingleton<ITagService>(tags)
            .AddSingleton<IFileSystemService>(new TagFolderFileSystemService(
                new RecordedTrashFileSystemService(new FileSystemService(), _platform.TrashPath, record), tags))
            .AddSingleton<IFileOperationService>(new FileOperationService(tags))
            .AddSingleton<ISettingsService>(new JsonSettingsService(Path.Combine(_root, "settings.json")))
            .AddSingleton<IPreviewService>(new PreviewService())
            .AddSingleton<ITextFileService>(new TextFileService())
            .AddSingleton(Stand<IThemeService>.In())
            .AddSingleton(Stand<IDialogService>.In())
            .AddSingleton<IClipboardService>(new MemoryClipboard())
            .BuildServiceProvider();
        _main = _services.GetRequiredService<MainViewModel>();
    }

    /// <summary>
    /// OnWindowClosed runs before the provider is disposed, so the view model shuts down while its
    /// services are still alive.
    /// </summary>
    public void Dispose()
    {
        _main.OnWindowClosed();
        _services.Dispose();
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task TrashThenRestorePutsTheFileBack()
    {
        var file = Write("note.txt");
        await SelectAsync(_documents, "note.txt");
        // The trash record's date is written the one way the trash specification reads, whatever the locale.
        CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
        await _main.DeleteCommand.ExecuteAsync(null);
        Assert.False(File.Exists(file));
        // The .trashinfo file sits in an info folder beside the trash's files folder, and its name
        // is the trashed name plus .trashinfo.
        Assert.Matches(@"\nDeletionDate=\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\n",
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(_platform.TrashPath)!, "info", "note.txt.trashinfo")));

        // Restoring is offered only for an item selected inside the trash folder.
        await SelectAsync(_platform.TrashPath, "note.txt");
        Assert.True(_main.CanRestore);
        await _main.RestoreCommand.ExecuteAsync(null);
        Assert.Equal("note.txt", File.ReadAllText(file));
        // Restore also removes the file's .trashinfo entry.
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(_platform.TrashPath)!, "info")));
    }

    [Fact]
    public async Task TrashKeepsTwoItemsOfOneNameAndRestoreRefusesToReplace()
    {
        var file = Write("twice.txt");
        await SelectAsync(_documents, "twice.txt");
        await _main.DeleteCommand.ExecuteAsync(null);
        // The second trashing of the same name is stored as twice.2.txt. A third copy is then
        // written at the original place, so restoring twice.txt would replace it.
        Write("twice.txt");
        await SelectAsync(_documents, "twice.txt");
        await _main.DeleteCommand.ExecuteAsync(null);
        Write("twice.txt");

        // SelectAsync matches names exactly, so only twice.txt is selected and twice.2.txt is not.
        await SelectAsync(_platform.TrashPath, "twice.txt");
        await _main.RestoreCommand.ExecuteAsync(null);
        Assert.True(_main.IsStatusError);
        // The refused restore leaves both trashed copies where they were; ordinal order puts
        // "twice.2.txt" first because '2' sorts before 't'.
        Assert.Equal(["twice.2.txt", "twice.txt"], Directory.GetFiles(_platform.TrashPath).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task EmptyTrashRemovesWhatIsInIt()
    {
        Write("old.txt");
        await SelectAsync(_documents, "old.txt");
        await _main.DeleteCommand.ExecuteAsync(null);

        // This only navigates into the trash; nothing is selected before emptying it.
        await ShowAsync(_platform.TrashPath);
        await _main.EmptyTrashCommand.ExecuteAsync(null);
        Assert.Empty(Directory.GetFileSystemEntries(_platform.TrashPath));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Path.GetDirectoryName(_platform.TrashPath)!, "info")));
    }

    [Fact]
    public async Task DeletingInTheTrashTakesItsTrashInfoToo()
    {
        Write("old.txt");
        await SelectAsync(_documents, "old.txt");
        await _main.DeleteCommand.ExecuteAsync(null);

        // Deleting an item that is already in the trash must also take its .trashinfo file with
        // it.
        await SelectAsync(_platform.TrashPath, "old.txt");
        await _main.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(Directory.GetFileSystemEntries(_platform.TrashPath));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Path.GetDirectoryName(_platform.TrashPath)!, "info")));
    }

    [Fact]
    public async Task ColourTagShowsInItsTagFolder()
    {
        var file = Write("tagged.txt");
        Write("plain.txt");
        await SelectAsync(_documents, "tagged.txt");
        await _main.ToggleTagCommand.ExecuteAsync(TagColor.Red);

        await SelectAsync(TagFolders.PathFor(TagColor.Red), "tagged.txt");
        // Only the tagged file is listed in the red tag folder, not plain.txt.
        Assert.Equal([file], _main.FileList.Items.Select(item => item.FullPath));

        // A tagged file trashed from the tag's list leaves it.
        await _main.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(_main.FileList.Items);
    }

    [Fact]
    public async Task OpenWithListsAndRunsAnApplicationFromItsDesktopFile()
    {
        var opened = Path.Combine(_root, "opened.txt");
        // This is the applications folder under the XDG data fallback, which the cleared
        // XDG_DATA_HOME makes apply.
        var applications = Directory.CreateDirectory(Path.Combine(_root, "home", ".local", "share", "applications")).FullName;
        // Exec gets the file through %f, and cp copies it to the marker file. The marker's text
        // then shows which file was passed, and the space in "read me.txt" checks that the path
        // reaches cp as a single argument.
        File.WriteAllText(Path.Combine(applications, "test-viewer.desktop"),
            $"[Desktop Entry]\nType=Application\nName=Test Viewer\nExec=cp %f {opened}\nMimeType=text/plain;\n");
        Write("read me.txt");
        await SelectAsync(_documents, "read me.txt");

        await _main.PrepareOpenWithAsync();
        var viewer = Assert.Single(_main.OpenWithEntries!, entry => entry.Name == "Test Viewer");
        viewer.Command.Execute(null);
        // The command starts a process and returns without waiting, so the test polls for the
        // copy.
        await Until(() => File.Exists(opened));
        Assert.Equal("read me.txt", File.ReadAllText(opened));
    }

    [Fact]
    public async Task OpenWithTypesACFileByItsCaseSensitiveGlobAndMarksTheCachedDefault()
    {
        var share = Path.Combine(_root, "home", ".local", "share");
        var applications = Directory.CreateDirectory(Path.Combine(share, "applications")).FullName;
        foreach (var (id, type) in new[] { ("test-c", "text/x-csrc"), ("test-cpp", "text/x-c++src") })
            File.WriteAllText(Path.Combine(applications, id + ".desktop"), $"[Desktop Entry]\nType=Application\nName={id}\nExec=true\nMimeType={type};\n");
        // mimeinfo.cache names test-c as the cached handler for C source, which is what earns its
        // "(default)" mark.
        File.WriteAllText(Path.Combine(applications, "mimeinfo.cache"), "[MIME Cache]\ntext/x-csrc=test-c.desktop;\n");
        // As shared-mime-info writes them: each case-sensitive glob again without its flag.
        Directory.CreateDirectory(Path.Combine(share, "mime"));
        // Each globs2 line is weight:type:glob with an optional flags field, where cs means
        // case-sensitive. If *.C were matched without case, x.c would be typed as C++ and test-cpp
        // would be listed.
        File.WriteAllText(Path.Combine(share, "mime", "globs2"), "50:text/x-c++src:*.C:cs\n50:text/x-c++src:*.C\n50:text/x-csrc:*.c:cs\n50:text/x-csrc:*.c\n");
        Write("x.c");
        await SelectAsync(_documents, "x.c");

        await _main.PrepareOpenWithAsync();
        // The cached default is expected to come first in the list.
        Assert.Equal("test-c (default)", _main.OpenWithEntries![0].Name);
        Assert.DoesNotContain(_main.OpenWithEntries, entry => entry.Name.StartsWith("test-cpp"));
    }

    [Fact]
    public async Task AlwaysWithALauncherFromElsewhereMakesItTheDefaultOnAFreshHome()
    {
        // The launcher lies outside the applications folder, and no MIME setup exists in this
        // fresh home.
        var launcher = Path.Combine(_root, "elsewhere.desktop");
        File.WriteAllText(launcher, "[Desktop Entry]\nType=Application\nName=Elsewhere\nExec=true\n");
        var file = Write("read me.txt");

        // The default is set on the platform service directly, before the file is shown in the
        // list.
        await _platform.SetDefaultApplicationAsync(file, launcher);
        await SelectAsync(_documents, "read me.txt");
        await _main.PrepareOpenWithAsync();
        Assert.Equal("Elsewhere (default)", _main.OpenWithEntries![0].Name);
    }

    [Fact]
    public async Task OpeningAnExecutableScriptHandsItToXdgOpenWithoutRunningIt()
    {
        var (ran, opened) = (Path.Combine(_root, "ran"), Path.Combine(_root, "opened"));
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        Executable(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\ntouch {opened}\n");
        Executable(Write("run.sh"), $"#!/bin/sh\ntouch {ran}\n");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _oldPath);
        await SelectAsync(_documents, "run.sh");

        _main.OpenItemCommand.Execute(null);
        // The wait ends once either marker appears, or fails after the time limit in Until if
        // neither does.
        await Until(() => File.Exists(ran) || File.Exists(opened));
        Assert.False(File.Exists(ran));
    }

    [Fact]
    public async Task CutThenPasteMovesTheFile()
    {
        var file = Write("moving.txt");
        var target = Directory.CreateDirectory(Path.Combine(_documents, "Target")).FullName;
        await SelectAsync(_documents, "moving.txt");
        // Cut puts the path in MemoryClipboard with its cut flag set, and paste in the target
        // folder reads both back.
        await _main.CutCommand.ExecuteAsync(null);

        await ShowAsync(target);
        await _main.PasteCommand.ExecuteAsync(null);
        Assert.False(File.Exists(file));
        Assert.Equal("moving.txt", File.ReadAllText(Path.Combine(target, "moving.txt")));
    }

    /// <summary>
    /// Each file's content is its own name, so a later read shows which file ended up where, for
    /// example "moving.txt" inside Target.
    /// </summary>
    private string Write(string name)
    {
        var path = Path.Combine(_documents, name);
        File.WriteAllText(path, name);
        return path;
    }

    private static void Executable(string path, string script)
    {
        File.WriteAllText(path, script);
        // The user-execute bit is added to whatever mode the new file already has.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    private async Task ShowAsync(string folder)
    {
        // NavigateTo loads in the background, so the wait lasts until the list shows this folder
        // and has stopped loading.
        _main.NavigateTo(folder);
        await Until(() => _main.FileList.CurrentPath == folder && !_main.FileList.IsLoading);
    }

    private async Task SelectAsync(string folder, string name)
    {
        await ShowAsync(folder);
        // Loading again after the navigation means the selection is taken from a fresh listing
        // that includes files written since the folder was last shown.
        await _main.FileList.LoadAsync(folder);
        // If no item has that name, the selection is an empty list.
        _main.FileList.SelectedItems = _main.FileList.Items.Where(item => item.Name == name).ToList();
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 20 ms up to 10,000 ms, which is at most 500 delays; the final assert fails
        // the test if the condition never became true.
        for (var waited = 0; !done() && waited < 10_000; waited += 20)
            await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>The clipboard, kept in memory as the app's clipboard service keeps it on the system's.</summary>
    private sealed class MemoryClipboard : IClipboardService
    {
        /// <summary>
        /// Holds the paths and the cut flag, which SetFilesAsync sets together and ClearAsync
        /// resets together.
        /// </summary>
        private IReadOnlyList<string> _files = [];
        private bool _cut;

        public Task SetFilesAsync(IReadOnlyList<string> paths, bool isCut = false) { (_files, _cut) = (paths, isCut); return Task.CompletedTask; }
        public Task<IReadOnlyList<string>> GetFilesAsync() => Task.FromResult(_files);
        public Task<bool> AreFilesCutAsync() => Task.FromResult(_cut);
        public Task ClearAsync() { (_files, _cut) = ([], false); return Task.CompletedTask; }
        /// <summary>
        /// Setting text replaces any files on the clipboard and drops the cut flag.
        /// </summary>
        public Task SetTextAsync(string text) { (_files, _cut) = ([], false); return Task.CompletedTask; }
    }

    /// <summary>A window-side service with nothing on screen: it answers every question yes and shows nothing.</summary>
    public class Stand<T> : DispatchProxy where T : class
    {
        /// <summary>
        /// DispatchProxy.Create builds an object that implements T and sends every call to Invoke
        /// below.
        /// </summary>
        public static T In() => Create<T, Stand<T>>();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            // A plain Task returns already completed.
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                // A Task<bool> resolves to true, and any other Task<T> resolves to null. For a
                // value-type T, reflection passes that null as the type's default, so Task<int>
                // gives 0.
                object? result = type.GetGenericArguments()[0] == typeof(bool) ? true : null;
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [result]);
            }
            // Other value types get their default instance, while void and reference types get
            // null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
