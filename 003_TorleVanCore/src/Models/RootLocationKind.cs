namespace TorleVan.Core.Models;

public enum RootLocationKind
{
    /// <summary>
    /// Known folders and cloud folders shown in the sidebar.
    /// </summary>
    Home,
    Desktop,
    Documents,
    Downloads,
    Pictures,
    Music,
    Videos,
    Applications,
    Library,
    Recents,
    /// <summary>A phone or camera reached over MTP.</summary>
    Mtp,
    /// <summary>A storage inside an MTP device.</summary>
    MtpChild,
    /// <summary>
    /// A drive the operating system lists.
    /// </summary>
    Drive,
    /// <summary>A mounted volume that is not listed as a drive.</summary>
    Volume,
    ICloudDrive,
    OneDrive,
    Dropbox,
    /// <summary>A SharePoint cloud folder.</summary>
    SharePoint,

    /// <summary>A Google Drive cloud folder.</summary>
    GoogleDrive,
    /// <summary>Some other provider's cloud folder.</summary>
    CloudStorage,
    /// <summary>
    /// The trash, which the sidebar shows as a place of its own.
    /// </summary>
    Trash,
    /// <summary>A folder bookmarked in the person's own list.</summary>
    Favorite,

    /// <summary>A tag.</summary>
    Tag
}
