/*
 * Registers a handler for the Apple event that asks the app to reveal files, and passes the file
 * paths in that event to a managed callback. Install stores the callback and creates or reuses an
 * Objective-C class whose added method points at Handle. It then makes one instance of that class
 * and registers it with the shared NSAppleEventManager. When the event arrives, Handle calls
 * Paths, which reads the event's direct parameter and uses AppendDescriptor to turn each item into
 * a file-system path. A non-empty list is passed to the callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorleVan.Desktop.Platform.MacOS
{
	/// <summary>
	/// Targets the "reveal" kAEReveal Apple event sent by Launch Services when the app is
	/// launched with files or folders.
	/// </summary>
	[SupportedOSPlatform("macos")]
	internal static class MacRevealEvent
	{
		private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

		/// <summary>
		/// Matches the C signature of an Objective-C method implementation: the receiver and
		/// selector, then the event and reply descriptors that fill the selector's two arguments.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void HandlerImplementation(
			nint self, nint selector, nint appleEvent, nint reply);

		/// <summary>
		/// Also works as the installed flag: once it is set, later Install calls return without
		/// registering again.
		/// </summary>
		private static Action<IReadOnlyList<string>>? s_reveal;
		/// <summary>
		/// Holds the handler instance, which is never released here, so it stays alive for the
		/// event manager to call.
		/// </summary>
		private static nint s_handler;

		/// Both the handler and its selector must reach matching four-char codes.
		private const uint MiscStandards = 0x6D697363u; // 'misc'
		private const uint MakeObjectsVisible = 0x6D766973u; // 'mvis'
		private const uint DirectObject = 0x2D2D2D2Du; // '----'
		/// <summary>
		/// Caps how many items Paths reads from one event; later items are dropped.
		/// </summary>
		private const int MaxItems = 1000;
		private const string HandlerClassName = "ASXRevealEventHandler";
		private const string HandlerSelectorName = "handleReveal:withReplyEvent:";

		public static void Install(Action<IReadOnlyList<string>> reveal)
		{
			if (s_reveal is not null)
				return;
			// Set before the handler is registered, so Handle never sees it null.
			s_reveal = reveal;

			var selector = sel_registerName(HandlerSelectorName);
			var handlerClass = objc_getClass(HandlerClassName);
			// A class with this name may already be registered in the process; it is then reused
			// as is, without adding the method again.
			if (handlerClass == IntPtr.Zero)
			{
				handlerClass = objc_allocateClassPair(objc_getClass("NSObject"), HandlerClassName, 0);
				var implementation = Marshal.GetFunctionPointerForDelegate(Implementation);
				// v@:@@ = returns void; receiver self _cmd NSAppleEventDescriptor NSAppleEventDescriptor
				class_addMethod(handlerClass, selector, implementation, "v@:@@");
				objc_registerClassPair(handlerClass);
			}
			// alloc then init, the usual two-step Objective-C construction.
			var instance = Send(Send(handlerClass, sel_registerName("alloc")), sel_registerName("init"));
			s_handler = instance;
			var manager = Send(objc_getClass("NSAppleEventManager"), sel_registerName("sharedAppleEventManager"));
			// Routes events whose class and ID are the two codes above to the instance's selector.
			SetEventHandler(
				manager,
				sel_registerName("setEventHandler:andSelector:forEventClass:andEventID:"),
				instance,
				selector,
				MiscStandards,
				MakeObjectsVisible);
		}

		/// <summary>
		/// Kept in a static field so the delegate behind the native function pointer is not
		/// collected while the runtime can still call it.
		/// </summary>
		private static readonly HandlerImplementation Implementation = Handle;

		/// <summary>
		/// NSAppleEventManager may invoke this while constructing the native application.
		/// </summary>
		private static void Handle(nint self, nint selector, nint appleEvent, nint reply)
		{
			try
			{
				var paths = Paths(appleEvent);
				// An event with no readable paths calls nothing.
				if (paths.Count > 0)
					s_reveal!(paths);
			}
			catch (Exception)
			{
				// A malformed launch event must never terminate the application.
			}
		}

		/// <summary>
		/// kAEReveal's direct parameter is an aggregate containing zero, one,
		/// or many alias descriptors.
		/// </summary>
		private static List<string> Paths(nint appleEvent)
		{
			var paths = new List<string>();
			// A null result means the event has no direct parameter, and the list comes back
			// empty.
			var direct = SendKeyword(appleEvent, sel_registerName("paramDescriptorForKeyword:"), DirectObject);
			if (direct == IntPtr.Zero)
				return paths;

			var count = SendInteger(direct, sel_registerName("numberOfItems"));
			// A single descriptor that is not a list reports no items, so it is read as the one
			// item itself; the loop below then runs zero times.
			if (count <= 0)
				AppendDescriptor(direct, paths);
			// Indices are 1-based: a count of 3 reads items 1, 2 and 3, and a count of 1500 reads
			// only the first 1000.
			for (nint index = 1; index <= Math.Min(count, MaxItems); index++)
				AppendDescriptor(SendInteger(direct, sel_registerName("descriptorAtIndex:"), index), paths);
			return paths;
		}

		private static void AppendDescriptor(nint descriptor, ICollection<string> paths)
		{
			if (descriptor == IntPtr.Zero)
				return;
			// Each step from descriptor to URL to path to UTF-8 text can yield null; any null
			// drops the item without an error.
			var url = Send(descriptor, sel_registerName("fileURLValue"));
			if (url == IntPtr.Zero)
				return;
			var path = Send(url, sel_registerName("path"));
			if (path != IntPtr.Zero)
			{
				var value = Marshal.PtrToStringUTF8(Send(path, sel_registerName("UTF8String")));
				if (!string.IsNullOrEmpty(value))
					paths.Add(value);
			}
		}

		// Objective-C runtime bindings.
		[DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
		private static extern nint objc_getClass(string name);

		[DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
		private static extern nint sel_registerName(string name);

		[DllImport(ObjCLibrary, EntryPoint = "objc_allocateClassPair")]
		private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

		[DllImport(ObjCLibrary, EntryPoint = "objc_registerClassPair")]
		private static extern void objc_registerClassPair(nint cls);

		[DllImport(ObjCLibrary, EntryPoint = "class_addMethod")]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool class_addMethod(nint cls, nint selector, nint implementation, string types);

		/// <summary>
		/// objc_msgSend is bound once for each argument and return shape the code sends, because
		/// each call must match the C signature of its message.
		/// </summary>
		[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
		private static extern nint Send(nint receiver, nint selector);

		[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
		private static extern nint SendKeyword(nint receiver, nint selector, uint keyword);

		[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
		private static extern nint SendInteger(nint receiver, nint selector);

		[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
		private static extern nint SendInteger(nint receiver, nint selector, nint index);

		[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
		private static extern void SetEventHandler(
			nint receiver, nint selector, nint handler, nint handlerSelector, uint eventClass, uint eventId);
	}
}
