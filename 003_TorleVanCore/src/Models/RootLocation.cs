namespace TorleVan.Core.Models;

/// <summary>the roots the explorer tree lists</summary>
public sealed record RootLocation(string DisplayName, string FullPath, RootLocationKind Kind, bool IsEjectable = false, bool IsMissing = false)
{
  /// <summary>true for drive and volume roots</summary>
  public bool IsDriveOrVolume => Kind is RootLocationKind.Drive or RootLocationKind.Volume;
}
