using System.Collections.Generic;

namespace TorleVan.Core.Models;

/// <summary>One saved tab: its location and view mode.</summary>
public sealed record SavedTab(string Path, FileViewMode ViewMode);

/// <summary>The tabs and selected tab of one window.</summary>
public sealed record SavedWindow(IReadOnlyList<SavedTab> Tabs, int SelectedTab);
