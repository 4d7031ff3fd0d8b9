using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

/// <summary>
/// A stand-in for a Core or view-model interface that nothing implements yet in this build: the calls
/// named answer as given, every other call does nothing and returns an empty value.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[], object?>> _answers = [];

    public static T Of(params (string Method, Func<object?[], object?> Answer)[] answers)
    {
        T fake = Create<T, Fake<T>>();
        ((Fake<T>)(object)fake)._answers = answers.ToDictionary(a => a.Method, a => a.Answer);
        return fake;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _answers.TryGetValue(method!.Name, out var answer) ? answer(args ?? []) : Empty(method.ReturnType);

    private static object? Empty(Type type)
    {
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type == typeof(IDisposable)) return new CancellationTokenSource();
        if (!type.IsGenericType) return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        Type inner = type.GetGenericArguments()[0];
        if (type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [Empty(inner)]);
        return type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>) ? Array.CreateInstance(inner, 0) : null;
    }
}

/// <summary>A window's view models put together as the composition root does, over a real temporary folder.</summary>
public sealed class Window : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("torlevan-vm-").FullName;
    public MainViewModel Main { get; }
    public List<NameConflict> Conflicts { get; } = [];

    public Window(params RootLocation[] roots)
    {
        AppSettings settings = new();
        var services = new ServiceCollection().AddTorleVanViewModels(askAi: false);
        services.AddSingleton(Fake<ISettingsService>.Of(("Load", _ => settings), ("Save", a => settings = (AppSettings)a[0]!)));
        services.AddSingleton(Fake<IPlatformService>.Of(("GetRootLocations", _ => (IReadOnlyList<RootLocation>)roots)));
        services.AddSingleton(Fake<IFileSystemService>.Of(
            ("DirectoryExists", a => Directory.Exists((string)a[0]!)),
            ("GetEntriesAsync", a => Task.FromResult(Entries((string)a[0]!, "*"))),
            ("GetDirectoriesAsync", a => Task.FromResult(Entries((string)a[0]!, "dirs")))));
        services.AddSingleton(Fake<IFileOperationService>.Of(
            ("RenameAsync", a => Task.FromResult(Move((string)a[0]!, Path.Combine(Path.GetDirectoryName((string)a[0]!)!, (string)a[1]!)))),
            ("MoveItemAsync", a => { Move((string)a[0]!, (string)a[1]!); return Task.CompletedTask; }),
            ("FindNameConflicts", _ => (IReadOnlyList<NameConflict>)Conflicts),
            ("TransferAsync", a => Task.FromResult(Transfer((IReadOnlyList<string>)a[0]!, (string)a[1]!, (bool)a[2]!)))));
        foreach (Type type in new[] { typeof(IThemeService), typeof(IDialogService), typeof(IClipboardService), typeof(IPreviewService), typeof(ITextFileService) })
            services.AddSingleton(type, typeof(Fake<>).MakeGenericType(type).GetMethod("Of")!.Invoke(null, [Array.Empty<(string, Func<object?[], object?>)>()])!);
        Main = services.BuildServiceProvider().GetRequiredService<MainViewModel>();
    }

    public string File(string name)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, name);
        return path;
    }

    private static IReadOnlyList<FileSystemEntry> Entries(string folder, string which) =>
        [.. new DirectoryInfo(folder).EnumerateFileSystemInfos()
            .Where(info => which == "*" || info is DirectoryInfo)
            .Select(info => new FileSystemEntry(info.Name, info.FullName, info is DirectoryInfo, 0, info.LastWriteTime))];

    private static string Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else System.IO.File.Move(from, to);
        return to;
    }

    private static IReadOnlyList<(string, string)> Transfer(IReadOnlyList<string> sources, string folder, bool move) =>
        [.. sources.Select(source =>
        {
            string target = Path.Combine(folder, Path.GetFileName(source));
            if (move) Move(source, target);
            else System.IO.File.Copy(source, target);
            return (source, target);
        })];

    public void Dispose()
    {
        Main.OnWindowClosed();
        Directory.Delete(Folder, true);
    }
}
