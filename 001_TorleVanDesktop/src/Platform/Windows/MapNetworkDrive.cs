/*
 * Opens the Windows dialogs that connect or disconnect a network disk drive and turns their
 * outcome into a return value or an IOException. Show takes a snapshot of drive roots before its
 * dialog and compares it with a second one afterwards to find the new mapping. A cancelled dialog
 * gives null or false rather than an exception. Failure uses the network provider's own error text
 * when one is pending, and otherwise the system message for the code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;

namespace TorleVan.Desktop.Platform.Windows;

[SupportedOSPlatform("windows")]
internal static class MapNetworkDrive
{
  private const uint ResourceTypeDisk = 0x00000001;
  private const uint NoError = 0;
  /// <summary>
  /// The dialogs return -1 when the user cancels, which is this value read as unsigned.
  /// </summary>
  private const uint Cancelled = 0xFFFFFFFF;
  /// <summary>
  /// This code means the provider has more detailed error text waiting, which WNetGetLastError
  /// returns.
  /// </summary>
  private const uint ExtendedError = 1208;

  [DllImport("mpr.dll")]
  private static extern uint WNetConnectionDialog(nint hwnd, uint dwType);

  [DllImport("mpr.dll")]
  private static extern uint WNetDisconnectDialog(nint hwnd, uint dwType);

  [DllImport("mpr.dll", EntryPoint = "WNetGetLastErrorW", CharSet = CharSet.Unicode)]
  private static extern uint WNetGetLastError(
    out uint error,
    StringBuilder errorText,
    int errorTextSize,
    StringBuilder providerName,
    int providerNameSize);

  /// <summary>
  /// Returns a new root such as "Z:\", or null when cancelled or when no new root appeared. If two
  /// roots appear at once, say "X:\" and "Z:\", the alphabetically first one, "X:\", is returned.
  /// </summary>
  public static string? Show(nint owner)
  {
    // The snapshot has to be taken before the dialog opens, or the new drive would already be in
    // it.
    var before = Drives();
    var result = WNetConnectionDialog(owner, ResourceTypeDisk);
    if (result == Cancelled) return null;
    if (result != NoError) throw Failure(result);

    // Compare rather than asking for the last one written: when another mapping lands at the
    // same moment, the newest drive letter isn't necessarily the one this dialog made.
    return Drives()
      .Except(before, StringComparer.OrdinalIgnoreCase)
      .Order(StringComparer.OrdinalIgnoreCase)
      .FirstOrDefault();
  }

  public static bool ShowDisconnect(nint owner)
  {
    var result = WNetDisconnectDialog(owner, ResourceTypeDisk);
    if (result == Cancelled) return false;
    if (result != NoError) throw Failure(result);
    return true;
  }

  private static IOException Failure(uint result)
  {
    if (result == ExtendedError)
    {
      // For example, an unreachable server or one that refused the account.
      const int size = 512;
      var text = new StringBuilder(size);
      var provider = new StringBuilder(128);
      // The buffer capacities are passed as the sizes. If this call fails or the text is blank,
      // the code falls through to the generic message.
      if (WNetGetLastError(out _, text, text.Capacity, provider, provider.Capacity) == NoError)
      {
        var message = text.ToString().Trim();
        if (message.Length > 0)
          return new IOException(message.EndsWith('.') ? message : message + ".");
      }
    }

    return new IOException(new Win32Exception((int)result).Message);
  }

  /// <summary>
  /// Drive letters compare without regard to case, so "z:\" and "Z:\" count as the same root in the
  /// comparison.
  /// </summary>
  private static HashSet<string> Drives() => DriveInfo.GetDrives()
    .Select(drive => drive.RootDirectory.FullName)
    .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
