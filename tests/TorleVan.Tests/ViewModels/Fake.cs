using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.FileSystem;
using TorleVan.Infrastructure.Platform;
using TorleVan.Infrastructure.Previews;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

/// <summary>
/// A stand-in for an interface that nothing implements in this build: the calls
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

/// <summary>
/// A window's view models put together as the composition root does, on the real services over a
/// temporary home: its files in Folder, its trash and settings beside them. Only the window's own
/// dialogs, theme and clipboard, which live in the desktop program, are stand-ins.
/// </summary>
public sealed class Window : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torlevan-vm-").FullName;

    public string Home => Path.Combine(_root, "home");
    public string Folder => Path.Combine(Home, "work");
    public string Trash => Path.Combine(Home, ".local", "share", "Trash", "files");
    public MainViewModel Main { get; }

    public Window()
    {
        Directory.CreateDirectory(Folder);
        var services = new ServiceCollection().AddTorleVanViewModels(askAi: false);
        services.AddSingleton<ISettingsService>(new JsonSettingsService(Path.Combine(_root, "settings.json")));
        services.AddSingleton<IPlatformService>(new PlatformService(new TrashRecord(Path.Combine(_root, "trash.json")),
            new XdgDirectories(Path.Combine(Home, ".config"), [], Path.Combine(Home, ".local", "share"), [], []), Home));
        services.AddSingleton<IFileSystemService>(new FileSystemService());
        services.AddSingleton<IFileOperationService>(new FileOperationService());
        services.AddSingleton<IPreviewService>(new PreviewService());
        services.AddSingleton<ITextFileService>(new TextFileService());
        services.AddSingleton(Fake<IThemeService>.Of());
        services.AddSingleton(Fake<IDialogService>.Of());
        services.AddSingleton(Fake<IClipboardService>.Of());
        Main = services.BuildServiceProvider().GetRequiredService<MainViewModel>();
    }

    public string File(string name)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, name);
        return path;
    }

    public void Dispose()
    {
        Main.OnWindowClosed();
        Directory.Delete(_root, true);
    }
}
