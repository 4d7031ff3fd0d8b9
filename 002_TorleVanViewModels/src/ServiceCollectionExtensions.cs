namespace TorleVan.ViewModels;

using TorleVan.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers the platform-neutral view models. The shell supplies the I/O, preview, and theme.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the view models and the app-level state they share.
    ///
    /// The state stays shared no matter how many windows the shell opens: the clipboard and the
    /// quick-access folders are the app's, and each window keeps its own tabs to itself.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="askAi">
    /// Whether AI features are offered, left to <see cref="AskAiFeature.IsOn"/> when nothing is passed.
    /// </param>
    /// <returns>The services, for chaining.</returns>
    public static IServiceCollection AddTorleVanViewModels(
        this IServiceCollection services,
        bool? askAi = null)
    {
        // A null argument defers to the feature switch. An explicit true or false overrides it
        // either way.
        bool offersAskAi = askAi ?? AskAiFeature.IsOn;

        // Singletons, so every window the shell opens shares one clipboard, one set of
        // quick-access folders and one session.
        services.AddSingleton<SpecialFolders>();
        services.AddSingleton<FileClipboard>();
        services.AddSingleton<WindowSession>();

        // Every window's main model reads the one set of connections and the one folder-permission
        // grant, so a sign-in or a folder grant on one window is there on another the moment it opens.
        services.AddSingleton(provider => new AiConnections(
            provider.GetRequiredService<IAiKeyStore>(),
            provider.GetRequiredService<IReadOnlyList<IAiProvider>>(),
            provider.GetRequiredService<ISettingsService>()));
        services.AddSingleton(provider => new AiFolderPermissions(
            provider.GetRequiredService<ISettingsService>(),
            provider.GetRequiredService<IFolderContextService>().GetFolderId,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        // Resolving this throws unless the key store and folder service are registered. The main
        // model asks for it only after checking both.
        services.AddSingleton(provider => new AskAiServices(
            provider.GetRequiredService<AiConnections>(),
            provider.GetRequiredService<IFolderContextService>(),
            provider.GetRequiredService<AiFolderPermissions>(),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));

        services.AddTransient<ViewOptions>();

        // Transient, so each window gets its own main model, file list and preview panes. The
        // second preview model is built here with a zero TimeSpan instead of through the
        // container.
        services.AddTransient<MainViewModel>(provider => new MainViewModel(
            provider.GetRequiredService<IFileSystemService>(),
            provider.GetRequiredService<IPlatformService>(),
            provider.GetRequiredService<IThemeService>(),
            provider.GetRequiredService<ISettingsService>(),
            provider.GetRequiredService<SpecialFolders>(),
            provider.GetRequiredService<IFileOperationService>(),
            provider.GetRequiredService<FileClipboard>(),
            provider.GetRequiredService<IDialogService>(),
            provider.GetRequiredService<FileListViewModel>(),
            provider.GetRequiredService<PreviewPaneViewModel>(),
            new PreviewPaneViewModel(
                provider.GetRequiredService<IPreviewService>(),
                TimeSpan.Zero,
                provider.GetRequiredService<ITextFileService>()))
        {
            // GetService yields null when the shell registers no update state, so Updates may be
            // null.
            Updates = provider.GetService<UpdateState>(),
            Session = provider.GetRequiredService<WindowSession>(),

            // Only when AI is offered, and only when the shell also wired the key store and the
            // folder service: without either, the client alone would mean an AskAi menu entry
            // that goes nowhere.
            AskAi = offersAskAi
                && provider.GetService<IAiKeyStore>() is not null
                && provider.GetService<IFolderContextService>() is not null
                ? provider.GetService<AskAiServices>()
                : null,
        });

        // Registered after the main model's factory, which is fine because factories resolve only
        // when called.
        services.AddTransient<FileListViewModel>();
        services.AddTransient<FullDiskAccessViewModel>();
        services.AddTransient<PreviewPaneViewModel>(provider => new PreviewPaneViewModel(
            provider.GetRequiredService<IPreviewService>(),
            provider.GetRequiredService<ITextFileService>()));

        return services;
    }
}
