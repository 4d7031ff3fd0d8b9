/*
 * Picks the Avalonia shutdown mode from a window session and decides whether an activation should
 * open a window.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TorleVan.ViewModels;

namespace TorleVan.Desktop;

public static class AppLifetimeRules
{
    public static ShutdownMode ShutdownModeFor(WindowSession session)
        => session.QuitsWithLastWindow ? ShutdownMode.OnLastWindowClose : ShutdownMode.OnExplicitShutdown;

    /// <summary>
    /// True only for a Reopen activation while the session reports no window; any other kind
    /// returns false.
    /// </summary>
    public static bool OpensWindowOn(ActivationKind kind, WindowSession session)
        => kind == ActivationKind.Reopen && session.HasNoWindow;
}
