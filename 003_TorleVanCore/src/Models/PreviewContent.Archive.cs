using System.Collections.Generic;

namespace TorleVan.Core.Models;

/// <summary>list a view of archive entries</summary>
public sealed record ArchivePreview(IReadOnlyList<ArchiveEntry> Entries, int TotalCount) : PreviewContent;

/// <summary>single archive entry to show in the preview</summary>
public sealed record ArchiveEntry(string Name, long Size, System.DateTime Modified, bool IsDirectory);
