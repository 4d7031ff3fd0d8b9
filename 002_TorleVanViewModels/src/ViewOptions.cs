using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// The way the file list is shown, and what it shows.
/// It is shared by every tab, so changing it changes every tab.
/// </summary>
public sealed partial class ViewOptions : ObservableObject
{
    /// <summary>
    /// Changing this on the shared instance changes the mode of every tab at once.
    /// </summary>
    [ObservableProperty]
    public partial FileViewMode ViewMode { get; set; }

    [ObservableProperty]
    public partial bool ShowHiddenItems { get; set; }
}
