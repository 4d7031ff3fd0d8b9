/*
 * Shows a Quick Look preview of one file as a native macOS view inside an Avalonia layout. When
 * Avalonia asks for the native control, the nested QuickLook helper loads the Quartz framework,
 * builds a QLPreviewView and points it at the file's URL. If any step throws, Failed is posted to
 * the UI thread and the base control is used instead. Destroying the control clears, detaches and
 * releases the view and zeroes _view, which TryTurnPage checks before it pages. Paging first looks
 * for a subview with a native page-scroll action and otherwise sends an arrow key to PDF previews.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;

namespace TorleVan.Desktop.Platform.MacOS
{
	[SupportedOSPlatform("macos")]
	public sealed class QuickLookHost : NativeControlHost
	{
		/// <summary>
		/// Raised on the UI thread after creation has returned, carrying the exception that stopped
		/// the preview.
		/// </summary>
		public event EventHandler<Exception>? Failed;

		public QuickLookHost(string filePath)
		{
			this._filePath = filePath;
		}

		/// <summary>
		/// The file's Quick Look preview view is the native control. When it can't be made, Failed is
		/// raised and the base control stands in.
		/// </summary>
		protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
		{
			// OutOfMemoryException is left to propagate; any other failure falls back to the base
			// control.
			try
			{
				this._view = QuickLook.CreatePreviewView(this._filePath);
				// The view pointer is wrapped with the NSView descriptor so the host embeds it as
				// an AppKit view.
				return new PlatformHandle(this._view, "NSView");
			}
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				// Raised once the control is made, so a handler may replace this host, and only while
				// the host is still shown.
				Dispatcher.UIThread.Post(() =>
				{
					if (TopLevel.GetTopLevel(this) is not null)
						this.Failed?.Invoke(this, e);
				});
				return base.CreateNativeControlCore(parent);
			}
		}

		protected override void DestroyNativeControlCore(IPlatformHandle control)
		{
			// A zero view means creation failed and the handle came from the base class, so the
			// base destroys it.
			if (this._view == IntPtr.Zero)
			{
				base.DestroyNativeControlCore(control);
				return;
			}

			QuickLook.ClosePreviewView(this._view);
			// Zeroed so TryTurnPage returns false afterwards and a second destroy takes the base
			// path.
			this._view = IntPtr.Zero;
		}

		/// <summary>
		/// Pages a contained preview through its native scroll action. Sends the
		/// corresponding arrow key only when QuickLook exposes no native
		/// paging action and shows a PDF container.
		/// </summary>
		public bool TryTurnPage(int direction)
		{
			if (this._view == IntPtr.Zero)
				return false;
			// A nested call made while a page turn is in progress reports success without acting
			// again.
			if (this._isForwardingKey)
				return true;

			this._isForwardingKey = true;
			try
			{
				return QuickLook.TurnPage(this._view, direction);
			}
			finally
			{
				// Reset in finally so an exception from the native call cannot leave paging
				// blocked.
				this._isForwardingKey = false;
			}
		}

		private static class QuickLook
		{
			private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";
			private const nuint NormalStyle = 0;
			private const ushort DownArrowKeyCode = 125;
			private const ushort UpArrowKeyCode = 126;
			private const string QuartzFramework = "/System/Library/Frameworks/Quartz.framework/Quartz";
			/// <summary>
			/// Loaded at most once; the result, failure included, is cached, so a failed load is
			/// not retried.
			/// </summary>
			private static readonly Lazy<bool> QuartzLoaded = new Lazy<bool>(() => NativeLibrary.TryLoad(QuartzFramework, out _));

			public static nint CreatePreviewView(string path)
			{
				if (!QuartzLoaded.Value)
					throw new InvalidOperationException("The Quartz framework could not be loaded.");

				var viewClass = objc_getClass("QLPreviewView");
				if (viewClass == IntPtr.Zero)
					throw new InvalidOperationException("QLPreviewView is not available.");

				// The view starts with a 400 by 400 frame and normal style; alloc with
				// initWithFrame:style: gives this code ownership, which the release in
				// ClosePreviewView balances.
				var view = SendRect(Send(viewClass, Selector("alloc")), Selector("initWithFrame:style:"),
					new CGRect(0, 0, 400, 400), NormalStyle);
				if (view == IntPtr.Zero)
					throw new InvalidOperationException("QLPreviewView could not be created.");

				// stringWithUTF8String: takes a NUL-terminated C string, so the path is copied to
				// unmanaged UTF-8 memory and freed in finally once the NSString has been built.
				var utf8Path = Marshal.StringToCoTaskMemUTF8(path);
				try
				{
					var nsPath = Send(objc_getClass("NSString"), Selector("stringWithUTF8String:"), utf8Path);
					var url = Send(objc_getClass("NSURL"), Selector("fileURLWithPath:"), nsPath);
					Send(view, Selector("setPreviewItem:"), url);
				}
				finally
				{
					Marshal.FreeCoTaskMem(utf8Path);
				}
				return view;
			}

			public static void ClosePreviewView(nint view)
			{
				// Clearing the item, detaching the view and then releasing it undoes
				// CreatePreviewView in reverse order.
				Send(view, Selector("setPreviewItem:"), IntPtr.Zero);
				Send(view, Selector("removeFromSuperview"));
				Send(view, Selector("release"));
			}

			public static bool TurnPage(nint view, int direction)
			{
				// Only negative directions page up: -1 gives scrollPageUp:, while 0 and 1 both
				// give scrollPageDown:.
				var pageSelector = Selector(direction < 0 ? "scrollPageUp:" : "scrollPageDown:");
				// The first subview found depth-first that responds to the page selector receives
				// the action with a nil sender.
				var pagerView = FindDescendant(view, v => RespondsTo(v, pageSelector));
				if (pagerView != IntPtr.Zero)
				{
					Send(pagerView, pageSelector, IntPtr.Zero);
					return true;
				}

				// Without a page action, only a preview that contains a PDF container view gets a
				// synthetic key; any other preview reports false.
				var usesPDFContainer = FindDescendant(view, v => ClassName(v) == "QLPDFContainerView") != IntPtr.Zero;
				if (!usesPDFContainer)
					return false;

				var keyCode = direction < 0 ? UpArrowKeyCode : DownArrowKeyCode;
				// A null source and keyDown true give a single key-down event, with no matching
				// key-up.
				var keyEvent = CGEventCreateKeyboardEvent(IntPtr.Zero, keyCode, true);
				try
				{
					var appKitEvent = Send(objc_getClass("NSEvent"), Selector("eventWithCGEvent:"), keyEvent);
					Send(view, Selector("keyDown:"), appKitEvent);
				}
				finally
				{
					// CFRelease balances CGEventCreateKeyboardEvent even if sending the event
					// throws; the method returns true whether or not the view handled the key.
					CFRelease(keyEvent);
				}
				return true;
			}

			/// <summary>
			/// Pre-order depth-first search: each child is tested before its own subviews, the
			/// starting view itself is never tested, and zero means no match.
			/// </summary>
			private static nint FindDescendant(nint view, Func<nint, bool> match)
			{
				var subviews = Send(view, Selector("subviews"));
				var count = (long)Send(subviews, Selector("count"));
				for (var i = 0; i < count; i++)
				{
					var child = Send(subviews, Selector("objectAtIndex:"), (nint)i);
					if (match(child))
						return child;

					var descendant = FindDescendant(child, match);
					if (descendant != IntPtr.Zero)
						return descendant;
				}
				return IntPtr.Zero;
			}

			private static bool RespondsTo(nint view, nint selector) =>
				SendBool(view, Selector("respondsToSelector:"), selector);

			private static string? ClassName(nint view) =>
				Marshal.PtrToStringUTF8(object_getClassName(view));

			private static nint Selector(string name) => sel_registerName(name);

			[DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
			private static extern nint objc_getClass(string name);

			[DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
			private static extern nint sel_registerName(string name);

			[DllImport(ObjCLibrary, EntryPoint = "object_getClassName")]
			private static extern nint object_getClassName(nint instance);

			[DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventCreateKeyboardEvent")]
			private static extern nint CGEventCreateKeyboardEvent(nint source, ushort virtualKey, [MarshalAs(UnmanagedType.I1)] bool keyDown);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
			private static extern void CFRelease(nint value);

			[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
			[return: MarshalAs(UnmanagedType.I1)]
			private static extern bool SendBool(nint receiver, nint selector, nint argument);

			[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
			private static extern nint Send(nint receiver, nint selector);

			[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
			private static extern nint Send(nint receiver, nint selector, nint argument);

			[DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
			private static extern nint SendRect(nint receiver, nint selector, CGRect frame, nuint style);

			/// <summary>
			/// Four doubles in declaration order, matching CGRect's layout where CGFloat is a
			/// double, so it can be passed by value to initWithFrame:style:.
			/// </summary>
			private readonly struct CGRect
			{
				public readonly double X, Y, Width, Height;
				public CGRect(double x, double y, double width, double height)
				{
					X = x;
					Y = y;
					Width = width;
					Height = height;
				}
			}
		}

		private readonly string _filePath;
		private nint _view;
		/// <summary>
		/// True only for the duration of one TryTurnPage call.
		/// </summary>
		private bool _isForwardingKey;
	}
}
