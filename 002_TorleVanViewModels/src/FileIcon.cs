/*
 * Lists icon identifiers in three groups marked by the inline comments: locations, tag colors and
 * file kinds. No values are given, so each member's number follows its position, and reordering
 * members changes those numbers.
 */
namespace TorleVan.ViewModels;

public enum FileIcon
{
    // Locations
    Folder,
    Home,
    Desktop,
    Documents,
    Downloads,
    Pictures,
    Music,
    Videos,
    Applications,
    ICloudDrive,
    OneDrive,
    SharePoint,
    GoogleDrive,
    CloudStorage,
    Trash,
    Drive,
    Volume,
    // Tag colors
    TagRed,
    TagOrange,
    TagYellow,
    TagGreen,
    TagBlue,
    TagPurple,
    TagGray,
    // Files
    File,
    Text,
    Document,
    Pdf,
    Spreadsheet,
    Presentation,
    Image,
    Video,
    Audio,
    Archive,
    Code,
    Executable,
}
