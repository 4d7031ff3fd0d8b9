using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using System.Runtime.CompilerServices;

[assembly: AvaloniaTestApplication(typeof(TorleVan.Tests.Desktop.TestApp))]

namespace TorleVan.Tests.Desktop;

/// <summary>The program's own App, with its App.axaml, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TorleVan.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Clicks the button the way a person does, through its own click handling.</summary>
    public static void Click(Button button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
}

/// <summary>
/// Every test runs on a HOME of its own, set before anything reads where the settings, the trash record and
/// the instance lock live: nothing here touches the real user's files or meets a TorleVan that is running.
/// </summary>
internal static class TemporaryHome
{
    [ModuleInitializer]
    internal static void Set()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("torlevan-home-").FullName);
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_STATE_HOME", "XDG_CACHE_HOME" })
            Environment.SetEnvironmentVariable(name, null);
    }
}
