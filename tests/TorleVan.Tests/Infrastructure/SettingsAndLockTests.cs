using TorleVan.Core.Models;
using TorleVan.Infrastructure;

namespace TorleVan.Tests.Infrastructure;

public sealed class SettingsAndLockTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlevan-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SettingsSurviveARestart()
    {
        var path = Path.Combine(_folder, "TorleVan", "settings.json");
        new JsonSettingsService(path).Save(new AppSettings
        {
            Theme = AppTheme.Dark,
            ShowToolbar = false,
            Favorites = ["/home/a"],
            FolderSorts = [new FolderSort("/home/a", SortColumn.Size, true)],
        });

        var loaded = new JsonSettingsService(path).Load();
        Assert.Equal(AppTheme.Dark, loaded.Theme);
        Assert.False(loaded.ShowToolbar);
        Assert.Equal(["/home/a"], loaded.Favorites);
        Assert.Equal([new FolderSort("/home/a", SortColumn.Size, true)], loaded.FolderSorts);
        Assert.Contains("\"Dark\"", File.ReadAllText(path));
    }

    [Fact]
    public void MissingSettingsTakeTheirDefaultsAndAnUnreadableFileReadsAsDefaults()
    {
        var path = Path.Combine(_folder, "settings.json");
        File.WriteAllText(path, """{ "ShowHiddenItems": true }""");
        var partial = new JsonSettingsService(path).Load();
        Assert.True(partial.ShowHiddenItems);
        Assert.True(partial.ShowToolbar);
        Assert.True(partial.CheckForUpdatesAutomatically);
        Assert.Empty(partial.Favorites);

        File.WriteAllText(path, "{ not json");
        Assert.Equal(new AppSettings().ReopenWindows, new JsonSettingsService(path).Load().ReopenWindows);
    }

    [Fact]
    public void InstanceLockRefusesASecondHolderUntilReleased()
    {
        var path = Path.Combine(_folder, "instance.lock");
        using (var first = InstanceLock.TryAcquire(path))
        {
            Assert.NotNull(first);
            Assert.Null(InstanceLock.TryAcquire(path));
        }
        using var again = InstanceLock.TryAcquire(path);
        Assert.NotNull(again);
    }
}
