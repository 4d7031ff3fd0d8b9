namespace TorleVan.Core.Models;

/// <summary>The remembered column sort of one folder.</summary>
public sealed record FolderSort(string Path, SortColumn Column, bool Descending);
