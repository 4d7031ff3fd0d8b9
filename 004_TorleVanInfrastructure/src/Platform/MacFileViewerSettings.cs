using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorleVan.Infrastructure.Platform;

/// Switches out the two Launch Services values a Mac app is allowed to change.
/// "Default" on macOS means exactly this pair of values.
[SupportedOSPlatform("macos")]
internal sealed class MacFileViewerSettings : IMacFileViewerSettings
{
    // Launch Services' hook for Finder-replacing apps. Only a folder handler is asked about here;
    // answering NULL means there is no folder handler and macOS falls back to Finder itself.
    [DllImport(CoreServices)]
    private static extern IntPtr LSCopyDefaultRoleHandlerForContentType(IntPtr contentType, uint role);

    [DllImport(CoreServices)]
    private static extern int LSSetDefaultRoleHandlerForContentType(IntPtr contentType, uint role, IntPtr bundleIdentifier);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFPreferencesCopyAppValue(IntPtr key, IntPtr applicationId);

    [DllImport(CoreFoundation)]
    private static extern void CFPreferencesSetValue(IntPtr key, IntPtr value, IntPtr applicationId, IntPtr userName, IntPtr hostName);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFPreferencesSynchronize(IntPtr applicationId, IntPtr userName, IntPtr hostName);

    [DllImport(CoreFoundation)]
    private static extern nuint CFGetTypeID(IntPtr value);

    [DllImport(CoreFoundation)]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr value);

    // Uniform type for any folder — Launch Services' own name for it.
    private const string FolderType = "public.folder";
    private const string FileViewerKey = "NSFileViewer";
    /// <summary>
    /// Claims the handler for every role at once, so no viewer or editor role is left pointing
    /// elsewhere.
    /// </summary>
    private const uint AllRoles = 0xFFFFFFFF;
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreServices = "/System/Library/Frameworks/CoreServices.framework/CoreServices";

    // CoreFoundationHandle invokes the platform-specific interop, so the field initializer already depends on the platform
    private static readonly Lazy<IntPtr> CoreFoundationHandle =
        new(() => NativeLibrary.Load(CoreFoundation));

    /// <summary>The running .app's identifier, or null in any other process.</summary>
    public static string RunningAppBundleIdentifier()
    {
        try
        {
            // Probing first turns a missing Objective-C runtime into null instead of an exception
            // escaping to ForThisApp.
            MacObjC.RequireFoundation();
        }
        catch (IOException)
        {
            return null; // libobjc missing: not a Mac process of the kind that has bundles.
        }

        return MacObjC.InPool(() =>
        {
            var bundle = MacObjC.Send(MacObjC.Class("NSBundle"), MacObjC.Selector("mainBundle"));
            if (bundle == IntPtr.Zero)
            {
                return null;
            }

            // Only a process started from an .app bundle has an identifier of its own.
            var path = MacObjC.FromNSString(MacObjC.Send(bundle, MacObjC.Selector("bundlePath")));
            // A command-line or unbundled run can still have a main bundle and even an identifier
            // from an embedded plist; requiring the .app suffix keeps those from claiming the
            // role. The trim lets "/Applications/TorleVan.app/" match too.
            var isAppBundle = path is not null
                && Path.TrimEndingDirectorySeparator(path).EndsWith(".app", StringComparison.OrdinalIgnoreCase);
            if (!isAppBundle)
            {
                return null;
            }

            return MacObjC.FromNSString(MacObjC.Send(bundle, MacObjC.Selector("bundleIdentifier")));
        });
    }

    /// <summary>The bundle identifier Launch Services says is the folder handler, or null when it is unset.</summary>
    public string FolderHandler()
    {
        // Every public call checks the runtime first so a non-Mac host fails with IOException
        // rather than a native crash.
        MacObjC.RequireFoundation();
        return MacObjC.InPool(() =>
        {
            var contentType = MacObjC.ToNSString(FolderType);
            // The copy call returns a retained string, or null; TakeString releases it.
            return TakeString(LSCopyDefaultRoleHandlerForContentType(contentType, AllRoles));
        });
    }

    /// <summary>Registers the folder handler for the current user and all roles.</summary>
    public void SetFolderHandler(string bundleIdentifier)
    {
        MacObjC.RequireFoundation();
        MacObjC.InPool(() =>
        {
            var contentType = MacObjC.ToNSString(FolderType);

            // 0 is noErr.
            var status = LSSetDefaultRoleHandlerForContentType(contentType, AllRoles, MacObjC.ToNSString(bundleIdentifier));
            // Any nonzero status becomes IOException, which MakeDefault relies on to trigger its
            // rollback.
            if (status != 0)
            {
                throw new IOException($"macOS did not accept the default app for folders (error {status}).");
            }

            return 0;
        });
    }

    /// <summary>The bundle identifier stored under NSFileViewer for all applications, or null when unset.</summary>
    public string GlobalFileViewer()
    {
        MacObjC.RequireFoundation();
        return MacObjC.InPool(() =>
        {
            var value = CFPreferencesCopyAppValue(
                MacObjC.ToNSString(FileViewerKey),
                Constant("kCFPreferencesAnyApplication"));
            if (value == IntPtr.Zero)
            {
                return null;
            }

            // The preference domain is shared with every other program. Only hand back what is
            // actually a string.
            if (CFGetTypeID(value) != CFStringGetTypeID())
            {
                // A non-string value is released here because TakeString is never reached for it.
                CFRelease(value);
                return null;
            }

            // Ownership of the copied value passes to TakeString, which releases it.
            return TakeString(value);
        });
    }

    /// <summary>
    /// Sets or removes the current user's value. A null <paramref name="bundleIdentifier"/> is
    /// "no replacement".
    /// </summary>
    public void SetGlobalFileViewer(string bundleIdentifier)
    {
        MacObjC.RequireFoundation();
        MacObjC.InPool(() =>
        {
            var anyApp = Constant("kCFPreferencesAnyApplication");
            var currentUser = Constant("kCFPreferencesCurrentUser");
            var anyHost = Constant("kCFPreferencesAnyHost");

            CFPreferencesSetValue(
                MacObjC.ToNSString(FileViewerKey),
                bundleIdentifier is null ? IntPtr.Zero : MacObjC.ToNSString(bundleIdentifier),
                anyApp,
                currentUser,
                anyHost);

            // The value is only saved once the preferences are synchronized.
            if (!CFPreferencesSynchronize(anyApp, currentUser, anyHost))
            {
                throw new IOException("macOS did not save the default file viewer.");
            }

            return 0;
        });
    }

    private static string TakeString(IntPtr value)
    {
        if (value == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return MacObjC.FromNSString(value);
        }
        finally
        {
            // Released even if conversion throws, balancing the Copy call that produced the value.
            CFRelease(value);
        }
    }

    // These aren't function calls — each is an exported global holding the real key.
    private static IntPtr Constant(string name)
    {
        // GetExport gives the address of the global; reading through it yields the CFString key
        // itself.
        return Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreFoundationHandle.Value, name));
    }
}
