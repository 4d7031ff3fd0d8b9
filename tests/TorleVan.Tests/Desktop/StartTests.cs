using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Desktop;
using TorleVan.Desktop.Views;
using TorleVan.Infrastructure;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Desktop;

public class StartTests
{
    private static readonly PropertyInfo HeldLock =
        typeof(Program).GetProperty(nameof(Program.InstanceLock), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>Lets the UI thread run until the condition holds, for at most ten seconds.</summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 10_000; waited += 50) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Runs the lifetime's exit, which the tests never reach, so the hand-over channel the start opened closes.</summary>
    private static void Exit(ClassicDesktopStyleApplicationLifetime lifetime) =>
        ((EventHandler<ControlledApplicationLifetimeExitEventArgs>?)typeof(ClassicDesktopStyleApplicationLifetime)
            .GetField("Exit", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(lifetime))?.Invoke(lifetime, new(0));

    [AvaloniaFact]
    public async Task The_program_opens_on_home_and_a_second_start_opens_the_folder_it_hands_over()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var documents = Directory.CreateDirectory(Path.Combine(home, "Documents")).FullName;
        File.WriteAllText(Path.Combine(home, "notes.txt"), "");
        // No update check reaches for the network.
        new JsonSettingsService(JsonSettingsService.DefaultFilePath).Save(new AppSettings { CheckForUpdatesAutomatically = false });
        // This copy holds the instance lock, as a first start does.
        using var instanceLock = InstanceLock.TryAcquire(InstanceLock.DefaultFilePath);
        HeldLock.SetValue(null, instanceLock);
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        try
        {
            ((App)Application.Current!).Start(lifetime);

            var tab = Assert.IsType<MainWindow>(lifetime.MainWindow).Tabs!.SelectedTab!;
            await Until(() => tab.FileList.Items.Any(item => item.Name == "notes.txt"));
            Assert.Equal(home, tab.CurrentPath);

            // What a second start sends, from another thread as from another process.
            Assert.True(await Task.Run(() => InstanceChannel.TrySend(InstanceChannel.DefaultName, [documents], TimeSpan.FromSeconds(5))));
            // The start window, untouched and just opened, is the one that goes there.
            await Until(() => tab.Shows(documents));

            // A colour tag's folder, as the composition joins it, lists what carries the tag.
            var tags = new TorleVan.Infrastructure.Tags.LinuxTagService();
            var notes = Path.Combine(home, "notes.txt");
            tags.SetTags(notes, [tags.ColorTag(TagColor.Red)]);
            tab.NavigateTo(TagFolders.PathFor(TagColor.Red));
            await Until(() => tab.FileList.CurrentPath == TagFolders.PathFor(TagColor.Red) && !tab.FileList.IsLoading);
            Assert.Equal([notes], tab.FileList.Items.Select(item => item.FullPath));

            // What Ask AI reads, as the composition joins it, leaves out what another disk mounts inside the folder: /proc in /.
            var services = (IServiceProvider)typeof(App).GetField("_services", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Application.Current)!;
            var context = await services.GetRequiredService<IFolderContextService>().BuildAsync("/", new FolderContextOptions(MaxDepth: 1),
                TestContext.Current.CancellationToken);
            Assert.Contains(new FolderContextOmission("proc", FolderContextLeftOut.OtherDisk), context.LeftOut);
        }
        finally
        {
            lifetime.MainWindow?.Close();
            Exit(lifetime);
            HeldLock.SetValue(null, null);
        }
    }

    [AvaloniaFact]
    public void A_shutdown_through_the_lifetime_saves_every_open_window_for_the_next_start()
    {
        new JsonSettingsService(JsonSettingsService.DefaultFilePath).Save(new AppSettings { CheckForUpdatesAutomatically = false });
        using var instanceLock = InstanceLock.TryAcquire(InstanceLock.DefaultFilePath);
        HeldLock.SetValue(null, instanceLock);
        // The lifetime follows the windows as they open and close, as it does when it runs the program.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(lifetime, null);
        // A window that refuses the shutdown keeps it from stopping the dispatcher the tests run on.
        var holdOut = new Window();
        holdOut.Closing += (_, e) => e.Cancel = e.CloseReason == WindowCloseReason.ApplicationShutdown;
        try
        {
            var app = (App)Application.Current!;
            app.Start(lifetime);
            app.OpenWindow(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).Show();
            holdOut.Show();

            Assert.False(lifetime.TryShutdown());
            // Read afresh, as the next start reads them.
            Assert.Equal(2, new WindowSession(new JsonSettingsService(JsonSettingsService.DefaultFilePath)).WindowsToReopen.Count);
        }
        finally
        {
            Exit(lifetime);
            lifetime.Dispose();
            holdOut.Close();
            HeldLock.SetValue(null, null);
        }
    }
}
