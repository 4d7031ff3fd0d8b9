/*
 * Wraps the Media Foundation MFPlay player COM object so it can play one file into a given window.
 * Open creates the player paused and hands it a Callback object. Callback copies each native event
 * header and passes it to OnEvent. OnEvent updates IsReady, Duration and IsPlaying and raises
 * Ready, StateChanged or Failed. Position, Play, Pause and UpdateVideo call the COM interface
 * directly and do nothing after Dispose. Position stays at zero until the media item has been set.
 * Dispose shuts the player down and releases it, and OnEvent then ignores any events that arrive
 * late.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorleVan.Desktop.Platform.Windows;

/// <summary>
/// An ordinary COM object behind a small managed wrapper.
///
/// Unmanaged reference:
/// https://learn.microsoft.com/en-us/windows/win32/api/mfplay/nf-mfplay-mfpcreatemediaplayer
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class MediaFoundationPlayer : IDisposable
{
  // MFP_EVENT_TYPE.
  private const int EventPlay = 0;
  private const int EventPause = 1;
  private const int EventStop = 2;
  private const int EventPositionSet = 3;
  private const int EventMediaItemSet = 6;
  private const int EventError = 10;
  private const int EventPlaybackEnded = 11;
  /// <summary>
  /// This is the player state, stored in the header's State field, that counts as actually playing.
  /// </summary>
  private const int StatePlaying = 2;
  /// <summary>
  /// VT_I8 is the variant tag for a 64-bit integer. MFPlay positions are in 100-nanosecond units,
  /// which are the same as TimeSpan ticks, so values convert with no scaling.
  /// </summary>
  private const ushort VtI8 = 20;

  /// <summary>
  /// The loader searches only System32 for mfplay.dll.
  /// </summary>
  [DllImport("mfplay.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern int MFPCreateMediaPlayer(
    string? url,
    [MarshalAs(UnmanagedType.Bool)] bool startPlayback,
    uint options,
    IMFPMediaPlayerCallback callback,
    nint window,
    out IMFPMediaPlayer player);

  /// <summary>
  /// Set to null by Dispose. Every member checks it, so calls after disposal do nothing.
  /// </summary>
  private IMFPMediaPlayer? _player;
  private readonly Callback _callback;

  /// <summary>
  /// Loading finishes asynchronously. A failing HRESULT from creation throws here, but a file that
  /// later turns out to be unplayable is reported through Failed instead.
  /// </summary>
  private MediaFoundationPlayer(string filePath, nint videoWindow)
  {
    _callback = new Callback(this);
    Marshal.ThrowExceptionForHR(MFPCreateMediaPlayer(
      filePath, startPlayback: false, options: 0, _callback, videoWindow, out var player));
    _player = player;
  }

  public event EventHandler? Ready;
  public event EventHandler? StateChanged;
  public event EventHandler<Exception>? Failed;

  public bool IsReady { get; private set; }
  public bool IsPlaying { get; private set; }
  public TimeSpan Duration { get; private set; }

  public static MediaFoundationPlayer Open(string filePath, nint videoWindow) => new(filePath, videoWindow);

  public TimeSpan Position
  {
    get
    {
      if (_player is null || !IsReady) return TimeSpan.Zero;
      var position = new PropVariant();
      // An empty GUID selects the 100-nanosecond time format for position values.
      var positionType = Guid.Empty;
      return _player.GetPosition(ref positionType, ref position) >= 0
        && position.Type == VtI8
        ? TimeSpan.FromTicks(position.Value)
        : TimeSpan.Zero;
    }
    set
    {
      if (_player is null || !IsReady) return;
      // Negative times are clamped, so a request for -2 seconds seeks to 0. The HRESULT from
      // SetPosition is ignored.
      var position = new PropVariant { Type = VtI8, Value = Math.Max(0, value.Ticks) };
      var positionType = Guid.Empty;
      _player.SetPosition(ref positionType, ref position);
    }
  }

  /// <summary>
  /// The HRESULTs are discarded. After Dispose these calls do nothing because of the null check.
  /// </summary>
  public void Play() => _player?.Play();
  public void Pause() => _player?.Pause();
  public void UpdateVideo() => _player?.UpdateVideo();

  /// <summary>
  /// The field is cleared before Shutdown so any event raised during teardown stops at OnEvent's
  /// null check. A second call to Dispose returns immediately.
  /// </summary>
  public void Dispose()
  {
    var player = _player;
    _player = null;
    if (player is null) return;
    _ = player.Shutdown();
    Marshal.FinalReleaseComObject(player);
  }

  private void OnEvent(in EventHeader header)
  {
    if (_player is null) return;
    // An event counts as an error when its HRESULT failed or when it is an error event.
    if (header.Result < 0 || header.Type == EventError)
    {
      // Error events always raise Failed. Other events with a failed HRESULT raise it only before
      // the item is ready, so a failed pause during playback is not reported.
      if (!IsReady || header.Type == EventError)
        Failed?.Invoke(
          this,
          Marshal.GetExceptionForHR(header.Result) ?? new COMException("The file can't be played."));
      return;
    }

    switch (header.Type)
    {
      case EventMediaItemSet:
        var duration = new PropVariant();
        var durationType = Guid.Empty;
        // Duration falls back to zero when the query fails or does not return a 64-bit value.
        Duration = _player.GetDuration(ref durationType, ref duration) >= 0
          && duration.Type == VtI8
          ? TimeSpan.FromTicks(duration.Value)
          : TimeSpan.Zero;
        IsReady = true;
        // Video state may have been requested before the first source finished loading.
        _player.UpdateVideo();
        Ready?.Invoke(this, EventArgs.Empty);
        break;
      case EventPlay:
      case EventPause:
      case EventStop:
      case EventPlaybackEnded:
        // Only a play event whose state is playing sets this to true. Pause, stop, playback-ended,
        // and a play event in any other state all set it to false.
        IsPlaying = header.Type == EventPlay && header.State == StatePlaying;
        StateChanged?.Invoke(this, EventArgs.Empty);
        break;
      case EventPositionSet:
        // IsPlaying is left unchanged here. Listeners get a signal to read Position again after a
        // seek.
        StateChanged?.Invoke(this, EventArgs.Empty);
        break;
    }
  }

  // MFP_EVENT_HEADER. The player-specific structure begins with these fields on x86 and x64.
  [StructLayout(LayoutKind.Sequential)]
  private readonly struct EventHeader
  {
    public readonly int Type;
    public readonly int Result;
    public readonly nint Player;
    public readonly int State;
    public readonly nint PropertyStore;
  }

  /// <summary>
  /// The methods must stay in the native vtable order, so members that are never called are still
  /// declared to keep the slots lined up. PreserveSig makes each method return its HRESULT instead
  /// of throwing.
  /// </summary>
  [ComImport, Guid("A714590A-58AF-430a-85BF-44F5EC838D85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IMFPMediaPlayer
  {
    [PreserveSig] int Play();
    [PreserveSig] int Pause();
    [PreserveSig] int Stop();
    [PreserveSig] int FrameStep();
    [PreserveSig] int SetPosition(ref Guid positionType, ref PropVariant position);
    [PreserveSig] int GetPosition(ref Guid positionType, ref PropVariant position);
    [PreserveSig] int GetDuration(ref Guid positionType, ref PropVariant duration);
    [PreserveSig] int SetRate(float rate);
    [PreserveSig] int GetRate(out float rate);
    [PreserveSig] int GetSupportedRates(int forward, out float slowest, out float fastest);
    [PreserveSig] int GetState(out int state);
    [PreserveSig] int CreateMediaItemFromURL(
      [MarshalAs(UnmanagedType.LPWStr)] string url,
      int sync,
      nint userData,
      out nint item);
    [PreserveSig] int CreateMediaItemFromObject(nint source, int sync, nint userData, out nint item);
    [PreserveSig] int SetMediaItem(nint item);
    [PreserveSig] int ClearMediaItem();
    [PreserveSig] int GetMediaItem(out nint item);
    [PreserveSig] int GetVolume(out float volume);
    [PreserveSig] int SetVolume(float volume);
    [PreserveSig] int GetBalance(out float balance);
    [PreserveSig] int SetBalance(float balance);
    [PreserveSig] int GetMute(out int mute);
    [PreserveSig] int SetMute(int mute);
    [PreserveSig] int GetNativeVideoSize(nint video, nint aspectRatio);
    [PreserveSig] int GetIdealVideoSize(nint minimum, nint maximum);
    [PreserveSig] int SetVideoSourceRect(nint rect);
    [PreserveSig] int GetVideoSourceRect(nint rect);
    [PreserveSig] int SetAspectRatioMode(uint mode);
    [PreserveSig] int GetAspectRatioMode(out uint mode);
    [PreserveSig] int GetVideoWindow(out nint window);
    [PreserveSig] int UpdateVideo();
    [PreserveSig] int SetBorderColor(uint color);
    [PreserveSig] int GetBorderColor(out uint color);
    [PreserveSig] int InsertEffect(nint effect, int optional);
    [PreserveSig] int RemoveEffect(nint effect);
    [PreserveSig] int RemoveAllEffects();
    [PreserveSig] int Shutdown();
  }

  [ComImport, Guid("766C8FFB-5FDB-4fea-A28D-B912996F51BD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IMFPMediaPlayerCallback
  {
    [PreserveSig] void OnMediaPlayerEvent(nint eventHeader);
  }

  // PROPVARIANT with its x64 alignment, big enough for a VT_I8 value.
  [StructLayout(LayoutKind.Sequential)]
  private struct PropVariant
  {
    /// <summary>
    /// Type holds the variant tag. Value sits at offset 8, where the native union stores a 64-bit
    /// integer.
    /// </summary>
    public ushort Type;
    private readonly ushort _reserved1, _reserved2, _reserved3;
    public long Value;
    private readonly nint _rest;
  }

  private sealed class Callback : IMFPMediaPlayerCallback
  {
    private MediaFoundationPlayer _owner;

    public Callback(MediaFoundationPlayer owner) => _owner = owner;

    public void OnMediaPlayerEvent(nint eventHeader)
    {
      // Any exception is caught and reported through Failed so that it never travels back into the
      // native caller.
      try
      {
        var header = Marshal.PtrToStructure<EventHeader>(eventHeader);
        _owner.OnEvent(header);
      }
      catch (Exception exception)
      {
        _owner.Failed?.Invoke(_owner, exception);
      }
    }
  }
}
