namespace TorleVan.Core.Models;

/// <summary>
/// How far along a file operation is. <c>CurrentFile</c> is the item being worked on right now.
/// </summary>
public record FileOperationProgress(int FilesCompleted, int TotalFiles, string? CurrentFile);
