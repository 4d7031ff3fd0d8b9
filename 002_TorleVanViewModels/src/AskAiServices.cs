namespace TorleVan.ViewModels;

/// <summary>What asking an AI about a folder needs. Gathered in one record so the composition root
/// builds it once and the application services can be constructed there.</summary>
public sealed record AskAiServices(
    AiConnections Connections,
    Core.Abstractions.IFolderContextService Contexts,
    AiFolderPermissions Permissions,
    string Home);
