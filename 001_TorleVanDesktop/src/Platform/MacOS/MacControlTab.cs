using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Input;

namespace TorleVan.Desktop.Platform.MacOS;

/// <summary>
/// Control+Tab and Command+N must reach the application before AppKit spends them. Hooks
/// <c>NSApplication.sendEvent:</c> and passes every event it does not take on to the implementation it replaced.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacControlTab
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SendEventImplementation(nint self, nint selector, nint nsEvent);

    private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// NSEvent type values for key down and key up.
    /// </summary>
    private const ulong KeyDownType = 10;
    private const ulong KeyUpType = 11;
    /// <summary>
    /// Virtual key codes for the physical Tab and N keys, so they match on any keyboard layout.
    /// </summary>
    private const ushort TabKeyCode = 48;
    private const ushort NKeyCode = 45;
    /// <summary>
    /// NSEvent modifier masks; together, Shift, Control, Option and Command form 0x001E_0000.
    /// </summary>
    private const ulong ShiftFlag = 0x0002_0000;
    private const ulong ControlFlag = 0x0004_0000;
    private const ulong OptionFlag = 0x0008_0000;
    private const ulong CommandFlag = 0x0010_0000;

    /// <summary>
    /// The AppKit implementation that was replaced. Every event not taken here goes on to it.
    /// </summary>
    private static SendEventImplementation? s_originalSendEvent;
    private static Func<bool, bool>? s_handler;
    private static Func<bool>? s_newWindow;

    private static readonly nint TypeSelector = sel_registerName("type");
    private static readonly nint KeyCodeSelector = sel_registerName("keyCode");
    private static readonly nint ModifierFlagsSelector = sel_registerName("modifierFlags");
    private static readonly nint CharactersSelector = sel_registerName("charactersIgnoringModifiers");
    private static readonly nint Utf8StringSelector = sel_registerName("UTF8String");

    [DllImport(ObjCLibrary)] private static extern nint objc_getClass(string name);
    [DllImport(ObjCLibrary)] private static extern nint sel_registerName(string name);
    [DllImport(ObjCLibrary)] private static extern nint object_getClass(nint instance);
    [DllImport(ObjCLibrary)] private static extern nint class_getInstanceMethod(nint cls, nint selector);
    [DllImport(ObjCLibrary)] private static extern nint method_getImplementation(nint method);
    [DllImport(ObjCLibrary)] private static extern nint method_getTypeEncoding(nint method);
    [DllImport(ObjCLibrary)] private static extern nint class_replaceMethod(nint cls, nint selector, nint implementation, nint types);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern ulong SendULong(nint receiver, nint selector);
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")] private static extern ushort SendUShort(nint receiver, nint selector);


    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer is never collected
    /// while AppKit can still call it.
    /// </summary>
    private static readonly SendEventImplementation Replacement = SendEvent;

    /// <summary>The Control+Tab handler gets the event's shift state; <paramref name="newWindowWithoutWindows"/> runs on Command+N. Either takes the event by returning true.</summary>
    public static void Install(Func<bool, bool> handler, Func<bool> newWindowWithoutWindows)
    {
        // A second install would save this replacement as the original and then loop into itself.
        if (s_handler != null) return;
        s_handler = handler;
        s_newWindow = newWindowWithoutWindows;
        nint shared = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        nint selector = sel_registerName("sendEvent:");
        nint avaloniaMethod = class_getInstanceMethod(object_getClass(shared), selector);
        // The method is looked up on the runtime class of the shared app, because that class may
        // be a subclass that overrides sendEvent:.
        s_originalSendEvent = Marshal.GetDelegateForFunctionPointer<SendEventImplementation>(method_getImplementation(avaloniaMethod));
        // The original type encoding is reused so the runtime sees the same signature.
        class_replaceMethod(object_getClass(shared), selector, Marshal.GetFunctionPointerForDelegate(Replacement), method_getTypeEncoding(avaloniaMethod));
    }

    /// <summary>Failure falls through to the original event handling; no exception may cross into AppKit.</summary>
    private static void SendEvent(nint self, nint selector, nint nsEvent)
    {
        try
        {
            ulong type = ControlTab(nsEvent, out bool shift);
            // Only a taken key down marks its key up for taking, so the app never receives a key
            // up without its key down.
            if (type == KeyDownType && s_handler!(shift)) { s_keyDownTaken = true; return; }
            // The key up of a taken key down is taken too.
            if (type == KeyUpType && s_keyDownTaken) { s_keyDownTaken = false; return; }
            // Command+N is taken only when the handler says so; otherwise AppKit's menu handling
            // gets it.
            if (IsCommandN(nsEvent) && s_newWindow!()) return;
        }
        catch (Exception) { }
        s_originalSendEvent!(self, selector, nsEvent);
    }

    /// <summary>The event's type when it is a bare Control+Tab or Control+Shift+Tab key down or up, or 0 for every other event; the shift state comes back with it.</summary>
    private static ulong ControlTab(nint nsEvent, out bool shift)
    {
        shift = false;
        ulong type = SendULong(nsEvent, TypeSelector);
        // Any other key, or an event that is not a key event, returns 0 before its modifier flags
        // are read.
        if (type is not (KeyDownType or KeyUpType) || SendUShort(nsEvent, KeyCodeSelector) != TabKeyCode) return 0;
        ulong modifierFlags = SendULong(nsEvent, ModifierFlagsSelector);
        shift = (modifierFlags & ShiftFlag) != 0;
        // Command or Option turns the combination into a different shortcut; Shift is allowed and
        // only reports the direction.
        return (modifierFlags & ControlFlag) != 0 && (modifierFlags & (CommandFlag | OptionFlag)) == 0 ? type : 0;
    }

    private static bool s_keyDownTaken;

    /// <summary>Command+N by its character, or by key code when the layout gives no Latin letter there.</summary>
    private static bool IsCommandN(nint nsEvent)
    {
        if (SendULong(nsEvent, TypeSelector) != KeyDownType) return false;
        // With Shift, Control or Option added, it is a different shortcut. For example,
        // 0x0010_0000 passes, but 0x0012_0000 (Shift+Command) does not.
        if ((SendULong(nsEvent, ModifierFlagsSelector) & (ShiftFlag | ControlFlag | OptionFlag | CommandFlag)) != CommandFlag) return false;
        string? letter = Marshal.PtrToStringUTF8(Send(Send(nsEvent, CharactersSelector), Utf8StringSelector));
        // The key code is used only when the layout does not put a single ASCII letter on that
        // key, so layouts that place 'n' elsewhere still match by character.
        return letter is "n" or "N" || !(letter?.Length == 1 && char.IsAsciiLetter(letter[0])) && SendUShort(nsEvent, KeyCodeSelector) == NKeyCode;
    }
}
