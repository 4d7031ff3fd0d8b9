/*
 * Maps file-system entries and sidebar root locations to icons and display type names. Extension
 * lookup goes through one case-insensitive dictionary built once from groups of extensions;
 * folders and unlisted extensions fall back to fixed icons. Tag roots try a colour-specific icon
 * first, then fall back to the icon for their kind.
 */
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

public static class FileTypes {

    /// <summary>
    /// ToDictionary throws on a repeated key, so each extension may appear in only one group; a
    /// duplicate would make the type fail to initialise.
    /// </summary>
    private static readonly Dictionary<string, FileIcon> IconsByExtension = Build(
        (FileIcon.Text, [".txt", ".md", ".log", ".ini", ".cfg", ".conf", ".csv", ".tsv", ".rtf"]),
        (FileIcon.Document, [".doc", ".docx", ".odt", ".pages"]),
        (FileIcon.Pdf, [".pdf"]),
        (FileIcon.Spreadsheet, [".xls", ".xlsx", ".xlsm", ".ods", ".numbers"]),
        (FileIcon.Presentation, [".ppt", ".pptx", ".odp", ".key"]),
        (FileIcon.Image, [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff", ".svg", ".ico", ".icns", ".raw"]),
        (FileIcon.Video, [".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv", ".webm"]),
        (FileIcon.Audio, [".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma", ".aiff"]),
        (FileIcon.Archive, [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".dmg", ".iso", ".pkg"]),
        (FileIcon.Code, [".cs", ".csproj", ".sln", ".slnx", ".xaml", ".axaml", ".js", ".ts", ".tsx", ".jsx", ".json", ".xml", ".yml", ".yaml", ".html", ".css", ".scss", ".py", ".java", ".kt", ".swift", ".go", ".rs", ".c", ".cpp", ".h", ".sh", ".ps1", ".sql", ".props", ".targets"]),
        (FileIcon.Executable, [".exe", ".msi", ".bat", ".cmd", ".app", ".dll", ".so", ".dylib"]));

    /// <summary>
    /// Keys keep their leading dot, so an entry's Extension must too; an unlisted or empty
    /// extension gets the plain File icon.
    /// </summary>
    public static FileIcon GetIcon(FileSystemEntry entry)
        => entry.IsFolder ? FileIcon.Folder : IconsByExtension.GetValueOrDefault(entry.Extension, FileIcon.File);

    public static string GetTypeName(FileSystemEntry entry) {
        if (entry.IsFolder)
            return "File folder";

        // Only a package ending in .app counts as an application; other packages are named by
        // extension like ordinary files.
        if (entry.IsPackage && entry.Extension.Equals(".app", StringComparison.OrdinalIgnoreCase))
            return "Application";

        // For example ".pdf" becomes "PDF File", while an entry with no extension is just "File".
        var ext = entry.Extension.TrimStart('.');
        return ext.Length == 0 ? "File" : ext.ToUpperInvariant() + " File";
    }

    /// <summary>
    /// The colour name is glued onto "Tag" and parsed case-sensitively as a FileIcon member; if
    /// either step fails, the kind's icon is used.
    /// </summary>
    public static FileIcon GetIcon(RootLocation root)
        => root.Kind == RootLocationKind.Tag && TagFolders.TryGetColor(root.FullPath, out var color) && Enum.TryParse($"Tag{color}", out FileIcon icon)
            ? icon
            : GetIcon(root.Kind);

    /// <summary>
    /// Kinds not listed here, Tag among them, get the plain Folder icon.
    /// </summary>
    public static FileIcon GetIcon(RootLocationKind kind) => kind switch {
        RootLocationKind.Home => FileIcon.Home,
        RootLocationKind.Desktop => FileIcon.Desktop,
        RootLocationKind.Documents => FileIcon.Documents,
        RootLocationKind.Downloads => FileIcon.Downloads,
        RootLocationKind.Pictures => FileIcon.Pictures,
        RootLocationKind.Music => FileIcon.Music,
        RootLocationKind.Videos => FileIcon.Videos,
        RootLocationKind.Applications => FileIcon.Applications,
        RootLocationKind.ICloudDrive => FileIcon.ICloudDrive,
        RootLocationKind.OneDrive => FileIcon.OneDrive,
        RootLocationKind.SharePoint => FileIcon.SharePoint,
        RootLocationKind.GoogleDrive => FileIcon.GoogleDrive,
        RootLocationKind.CloudStorage => FileIcon.CloudStorage,
        RootLocationKind.Trash => FileIcon.Trash,
        RootLocationKind.Drive => FileIcon.Drive,
        RootLocationKind.Volume => FileIcon.Volume,
        _ => FileIcon.Folder,
    };

    private static Dictionary<string, FileIcon> Build(params (FileIcon Icon, string[] Extensions)[] groups)
        => groups.SelectMany(g => g.Extensions.Select(e => (Extension: e, g.Icon)))
            .ToDictionary(x => x.Extension, x => x.Icon, StringComparer.OrdinalIgnoreCase);
}
