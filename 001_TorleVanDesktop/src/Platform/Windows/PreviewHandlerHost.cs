/*
 * Avalonia native control that hosts a Shell preview handler, chosen by its CLSID, to show one
 * file inside the control's own native window. Once the window exists, Start is posted to the UI
 * thread. Start activates the handler and gives it the file through whichever of three
 * initialisation interfaces it supports. It then passes the window and a pixel rectangle and asks
 * the handler to render. Size changes send new pixel bounds to an active handler. Destroying the
 * control, or any failure Start catches, calls Stop to unload and release the handler, and
 * failures also raise Failed.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.ComTypes;

namespace TorleVan.Desktop.Platform.Windows;

/// <summary>
/// Hosts a registered Preview Handler inside the Viewer area of the Avalonia window.
///
/// Unmanaged reference:
/// https://learn.microsoft.com/en-us/windows/win32/api/prevhost/nn-prevhost-ipreviewhandler
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PreviewHandlerHost : NativeControlHost
{
  private string _filePath;
  private Guid _handlerClsid;

  [DllImport("ole32.dll")]
  private static extern int CoCreateInstance(
    ref Guid clsid,
    nint outer,
    uint context,
    ref Guid iid,
    [MarshalAs(UnmanagedType.IUnknown)] out object instance);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern int SHCreateItemFromParsingName(
    string path,
    nint bindContext,
    ref Guid iid,
    [MarshalAs(UnmanagedType.IUnknown)] out object item);

  [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
  private static extern int SHCreateStreamOnFileEx(
    string file,
    uint mode,
    uint attributes,
    [MarshalAs(UnmanagedType.Bool)] bool create,
    nint template,
    out IStream stream);

  /// <summary>
  /// IUnknown is requested so that later casts can query for whichever interfaces the handler
  /// supports.
  /// </summary>
  private static readonly Guid IidIUnknown = new("00000000-0000-0000-C000-000000000046");
  private static readonly Guid IidIShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");

  // STGM_READ | STGM_SHARE_DENY_NONE.
  private const uint StgmRead = 0x00000000, StgmShareDenyNone = 0x00000040;

  // CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER. The host can activate a handler either way.
  private const uint ClsctxInprocServer = 0x00000001, ClsctxLocalServer = 0x00000004;

  // A rectangle in device pixels.
  [StructLayout(LayoutKind.Sequential)]
  private readonly struct RECT(int left, int top, int right, int bottom)
  {
    /// <summary>
    /// The origin is always 0,0 here, so Right and Bottom are the width and height in pixels.
    /// </summary>
    public readonly int Left = left, Top = top, Right = right, Bottom = bottom;
  }

  [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IPreviewHandler
  {
    /// <summary>
    /// These members must stay in vtable order. The methods without PreserveSig throw COMException
    /// when they return a failing HRESULT.
    /// </summary>
    void SetWindow(nint hwnd, ref RECT rect);

    void SetRect(ref RECT rect);

    void DoPreview();

    void Unload();

    void SetFocus();

    void QueryFocus(out nint hwnd);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int TranslateAccelerator(nint message);
  }

  [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IInitializeWithFile
  {
    void Initialize([MarshalAs(UnmanagedType.LPWStr)] string filePath, uint mode);
  }

  [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IInitializeWithItem
  {
    void Initialize([MarshalAs(UnmanagedType.IUnknown)] object shellItem, uint mode);
  }

  [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IInitializeWithStream
  {
    void Initialize(IStream stream, uint mode);
  }

  public PreviewHandlerHost(string filePath, Guid handlerClsid)
  {
    _filePath = filePath;
    _handlerClsid = handlerClsid;
  }

  public event EventHandler<Exception>? Failed;

  private nint _window;
  private IPreviewHandler? _handler;

  protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
  {
    var handle = base.CreateNativeControlCore(parent);
    // Start reads this handle. DestroyNativeControlCore resets it to 0.
    _window = handle.Handle;
    // Load the preview after Avalonia has attached the native control rather than inside its creation.
    Dispatcher.UIThread.Post(Start, DispatcherPriority.Background);
    return handle;
  }

  protected override void DestroyNativeControlCore(IPlatformHandle control)
  {
    // The handler is unloaded before the base class destroys the window it draws into. Resetting
    // the handle to 0 makes any Start still queued return at its guard.
    Stop();
    _window = 0;
    base.DestroyNativeControlCore(control);
  }

  protected override void OnSizeChanged(global::Avalonia.Controls.SizeChangedEventArgs e)
  {
    base.OnSizeChanged(e);
    // Resizes that happen before the handler is active need no call here, because Start reads the
    // current bounds itself.
    if (_handler is not null)
    {
      var bounds = PixelBounds();
      _handler.SetRect(ref bounds);
    }
  }

  private void Start()
  {
    if (_window == 0) return;
    object? rawHandler = null;
    // Only the exception types listed in the filter are turned into Failed. Any other exception
    // propagates out of the posted callback.
    try
    {
      // Prefer the registered local server, then fall back to an in-process one.
      rawHandler = CreateInstance(_handlerClsid, ClsctxLocalServer)
        ?? CreateInstance(_handlerClsid, ClsctxInprocServer)
        ?? throw new COMException("The preview handler could not be created.");

      // The first matching case wins, in the order file path, shell item, stream. Each type test
      // is a COM interface query.
      switch (rawHandler)
      {
        case IInitializeWithFile asFile: asFile.Initialize(_filePath, StgmRead); break;
        case IInitializeWithItem asItem: asItem.Initialize(CreateShellItem(_filePath), StgmRead); break;
        case IInitializeWithStream asStream:
          asStream.Initialize(CreateReadOnlyStream(_filePath), StgmRead); break;
        default: throw new NotSupportedException("The preview handler does not accept files.");
      }

      // If the object does not support IPreviewHandler, this cast throws InvalidCastException. The
      // catch then releases rawHandler because _handler is still null.
      _handler = (IPreviewHandler)rawHandler;
      var bounds = PixelBounds();
      _handler.SetWindow(_window, ref bounds);
      _handler.DoPreview();
    }
    catch (Exception ex) when (
      ex is COMException or InvalidCastException or NotSupportedException or NotImplementedException or
        ArgumentException or FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException)
    {
      // Release the created object if it never became the active handler.
      if (rawHandler is not null && _handler is null)
        Marshal.FinalReleaseComObject(rawHandler);
      // This covers failures in SetWindow or DoPreview, where _handler is already set and must be
      // unloaded.
      Stop();
      Failed?.Invoke(this, ex);
    }
  }

  private void Stop()
  {
    if (_handler is not null)
    {
      try { _handler.Unload(); }
      catch (COMException) { /* A handler may already be tearing down its window. */ }
      // The handler is released even when Unload threw a COMException.
      Marshal.FinalReleaseComObject(_handler);
      _handler = null;
    }
  }

  /// <summary>
  /// Converts device-independent size to device pixels, rounding up. For example, 300.5 × 200 at a
  /// scale of 1.5 gives 451 × 300. The scale is 1 when the control has no top level.
  /// </summary>
  private RECT PixelBounds()
  {
    var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
    return new RECT(0, 0, (int)Math.Ceiling(Bounds.Width * scale), (int)Math.Ceiling(Bounds.Height * scale));
  }

  /// <summary>
  /// Only S_OK counts as success. Any other result gives null instead of an exception, which lets
  /// Start chain the two activation contexts with ??.
  /// </summary>
  private static object? CreateInstance(Guid clsid, uint context)
  {
    var iid = IidIUnknown;
    return CoCreateInstance(ref clsid, 0, context, ref iid, out var instance) == 0
      ? instance : null;
  }

  private static object CreateShellItem(string path)
  {
    var iid = IidIShellItem;
    Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, 0, ref iid, out var item));
    return item;
  }

  /// <summary>
  /// A failing HRESULT is thrown as a .NET exception. File errors such as not-found map to the IO
  /// exception types that Start's filter handles.
  /// </summary>
  private static IStream CreateReadOnlyStream(string path)
  {
    Marshal.ThrowExceptionForHR(SHCreateStreamOnFileEx(
      path, StgmShareDenyNone, 0, create: false, 0, out var stream));
    return stream;
  }
}
