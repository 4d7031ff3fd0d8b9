/*
 * Holds the app's user preferences as an immutable record whose properties can only be set at
 * initialization, so a changed copy is made with a with-expression.
 */
namespace TorleVan.Core.Models;

public sealed record AppSettings
{
    public AppTheme Theme { get; init; }
    public bool ShowPreviewPane { get; init; }
    public FileViewMode ViewMode { get; init; }
    /// <summary>
    /// ShowToolbar, CheckForUpdatesAutomatically and ReopenWindows default to true; the other flags
    /// start false.
    /// </summary>
    public bool ShowToolbar { get; init; } = true;
    public bool ShowTagsColumn { get; init; }
    public bool ShowHiddenItems { get; init; }
    public bool SkipFullDiskAccessPrompt { get; init; }
    public bool ShowedWelcome { get; init; }
    public bool CheckForUpdatesAutomatically { get; init; } = true;
    public DateTimeOffset? LastUpdateCheck { get; init; }
    public string? SkippedUpdateVersion { get; init; }
    public KnownUpdate? KnownUpdate { get; init; }
    public bool ReopenWindows { get; init; } = true;
    /// <summary>
    /// Lists default to empty rather than null; record equality compares them by reference, not by
    /// contents.
    /// </summary>
    public IReadOnlyList<SavedWindow> SavedWindows { get; init; } = [];
    public IReadOnlyList<string> Favorites { get; init; } = [];
    public IReadOnlyList<string> RecentServers { get; init; } = [];
    public IReadOnlyList<FolderSort> FolderSorts { get; init; } = [];
    public IReadOnlyList<AiAccount> AiAccounts { get; init; } = [];
    public IReadOnlyList<AiAllowedFolder> AiAllowedFolders { get; init; } = [];
}
