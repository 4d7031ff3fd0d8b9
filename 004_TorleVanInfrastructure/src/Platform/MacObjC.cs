using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// The few Objective-C runtime calls the Mac classes make: classes, selectors, messages,
/// autorelease pools and the NSString, NSURL and NSError conversions.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacObjC
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string Foundation = "/System/Library/Frameworks/Foundation.framework/Foundation";

    // Loaded once; a failed load is remembered and reported to every later caller.
    private static readonly Lazy<Exception?> FoundationLoad = new(() =>
    {
        try
        {
            NativeLibrary.Load(ObjC);
            NativeLibrary.Load(Foundation);
            return null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException)
        {
            return exception;
        }
    });

    [DllImport(ObjC)]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjC)]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjC)]
    private static extern void objc_autoreleasePoolPop(nint pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint first, nint second);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool(nint receiver, nint selector, nint argument, out nint result, out nint error);

    /// <summary>Loads the runtime and Foundation; IOException where they are not there.</summary>
    public static void RequireFoundation()
    {
        if (FoundationLoad.Value is { } failure)
            throw new IOException("The Objective-C runtime isn't available: " + failure.Message, failure);
    }

    /// <summary>Runs <paramref name="work"/> inside an autorelease pool, drained afterwards.</summary>
    public static T InPool<T>(Func<T> work)
    {
        var pool = objc_autoreleasePoolPush();
        try { return work(); }
        finally { objc_autoreleasePoolPop(pool); }
    }

    public static void InPool(Action work) => InPool(() => { work(); return 0; });

    public static nint Class(string name) => objc_getClass(name);

    public static nint Selector(string name) => sel_registerName(name);

    public static nint Send(nint receiver, nint selector) => objc_msgSend(receiver, selector);

    public static nint Send(nint receiver, nint selector, nint argument) => objc_msgSend(receiver, selector, argument);

    public static nint Send(nint receiver, nint selector, nint first, nint second) =>
        objc_msgSend(receiver, selector, first, second);

    /// <summary>A BOOL method taking one object and two out-pointers, such as the last one an NSError.</summary>
    public static bool SendBool(nint receiver, nint selector, nint argument, out nint result, out nint error) =>
        objc_msgSend_bool(receiver, selector, argument, out result, out error);

    /// <summary>An autoreleased NSString; only valid inside the pool it was made in.</summary>
    public static nint ToNSString(string text)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(text);
        try { return Send(Class("NSString"), Selector("stringWithUTF8String:"), utf8); }
        finally { Marshal.FreeCoTaskMem(utf8); }
    }

    public static string? FromNSString(nint value) =>
        value == 0 ? null : Marshal.PtrToStringUTF8(Send(value, Selector("UTF8String")));

    public static nint FileUrl(string path) =>
        Send(Class("NSURL"), Selector("fileURLWithPath:"), ToNSString(path));

    public static string? ErrorMessage(nint error) =>
        error == 0 ? null : FromNSString(Send(error, Selector("localizedDescription")));
}
