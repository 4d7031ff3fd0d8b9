/*
 * Builds a snapshot of the running app and machine: informational version, OS family (macOS split
 * by CPU architecture), a readable OS version, a platform line of architecture, runtime and UI
 * culture, plus home folder and user name. ForThisApp calls DescribeSystemVersion, which on Linux
 * tries LinuxName before a kernel-version fallback.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TorleVan.ViewModels;

/// <summary>The app's own version line, OS, folders.</summary>
public sealed record ReportSystem(string Version, string System, string SystemVersion, string Platform, string HomeFolder, string? UserName = null)
{
    /// <summary>
    /// Empty platform parts are dropped before joining, so an empty culture name yields "x64 ·
    /// runtime" with no trailing separator.
    /// </summary>
    public static ReportSystem ForThisApp() => new(
        typeof(ReportSystem).Assembly.GetCustomAttribute<global::System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion!,
        OperatingSystem.IsMacOS() ? global::System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == global::System.Runtime.InteropServices.Architecture.Arm64 ? "macOS (Apple Silicon)" : "macOS (Intel)"
        : OperatingSystem.IsWindows() ? "Windows" : "Linux",
        DescribeSystemVersion(),
        string.Join(" · ", new[]
        {
            global::System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            global::System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            global::System.Globalization.CultureInfo.CurrentUICulture.Name,
        }.Where(part => part.Length > 0)),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.UserName);

    /// "macOS 15.5" / "Windows 11 (10.0.22631)" / a PRETTY_NAME or kernel version on Linux.
    private static string DescribeSystemVersion()
    {
        var v = Environment.OSVersion.Version;
        if (OperatingSystem.IsMacOS()) return $"macOS {v}";
        // Builds of 22000 or higher are labelled 11, so 10.0.22631 gives "Windows 11
        // (10.0.22631)".
        if (OperatingSystem.IsWindows()) return $"Windows {(v.Build >= 22000 ? "11" : "10")} ({v})";
        return LinuxName() ?? $"Linux {v}";
    }

    private static string? LinuxName()
    {
        // A missing or unreadable file returns null rather than throwing.
        try
        {
            var os = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
            if (os is null) return null;
            // Strips the key, whitespace and quotes: PRETTY_NAME="Example OS 1" becomes Example OS
            // 1.
            var name = os["PRETTY_NAME=".Length..].Trim().Trim('"');
            // A blank name gives null, so the caller falls back to the version; longer names are
            // cut to 80 characters.
            return string.IsNullOrWhiteSpace(name) ? null : name[..Math.Min(80, name.Length)];
        }
        catch (Exception) { return null; }
    }
}
