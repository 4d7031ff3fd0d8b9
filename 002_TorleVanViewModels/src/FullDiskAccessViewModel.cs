using TorleVan.Core.Abstractions;
using CommunityToolkit.Mvvm.Input;
using System;

namespace TorleVan.ViewModels;

/// <summary>
/// Logic behind the macOS dialog that asks the user to hand over Full Disk Access.
/// The state comes from the platform service.
/// </summary>
public partial class FullDiskAccessViewModel: ViewModelBase
{
  private readonly IPlatformService _platform;
  private readonly ISettingsService _settings;

  public FullDiskAccessViewModel(IPlatformService platform, ISettingsService settings)
  {
    _platform = platform;
    _settings = settings;
    // Read once, so granting access while the dialog is open does not change HasAccess.
    HasAccess = _platform.HasFullDiskAccess();
  }

  /// <summary>Whether the platform reports that Full Disk Access is granted.</summary>
  public bool HasAccess { get; }

  public bool NeedsAccess => !HasAccess;

  /// <summary>
  /// True when the startup dialog should be shown on this launch: the user has not
  /// chosen Not now and the platform does not report access.
  /// </summary>
  public static bool ShouldAskAtStartup(IPlatformService platform, ISettingsService settings)
  {
    return !settings.Load().SkipFullDiskAccessPrompt && !platform.HasFullDiskAccess();
  }

  public event EventHandler? CloseRequested;

  [RelayCommand]
  private void OpenSettings()
  {
    _platform.TryOpenFullDiskAccessSettings();
    CloseRequested?.Invoke(this, EventArgs.Empty);
  }

  [RelayCommand]
  private void NotNow()
  {
    // Saves a copy of the loaded settings so other fields keep their values. Only Not now sets the
    // flag, so after opening settings the dialog asks again next launch while access is missing.
    _settings.Save(_settings.Load() with { SkipFullDiskAccessPrompt = true });
    CloseRequested?.Invoke(this, EventArgs.Empty);
  }

  [RelayCommand]
  private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
