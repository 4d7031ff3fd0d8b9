using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;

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
