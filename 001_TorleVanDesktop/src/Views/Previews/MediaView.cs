using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using TorleVan.Core.Models;
using TorleVan.Desktop.Platform.Windows;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Views.Previews;

/// <summary>
/// A video or sound file. On Windows it plays in Media Foundation's player, with a play button and a
/// timeline; elsewhere the view says which file it is and what kind.
/// </summary>
public sealed class MediaView : UserControl
{
    private MediaFoundationPlayer? _player;
    private DispatcherTimer? _timer;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old player and timer are released before new content is built, so they never outlive
        // a data context change.
        Stop();
        // A data context that is not a MediaPreview leaves the view empty.
        Content = DataContext switch
        {
            MediaPreview media when OperatingSystem.IsWindows() => BuildPlayer(media),
            MediaPreview media => Describe(media),
            _ => null,
        };
    }

    private static Control Describe(MediaPreview media)
    {
        var kind = new TextBlock { Text = media.IsVideo ? "Video" : "Audio", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        kind.Classes.Add("secondary");
        return new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Path.GetFileName(media.FilePath), TextWrapping = Avalonia.Media.TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center },
                kind,
            },
        };
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private Control BuildPlayer(MediaPreview media)
    {
        // Play and the timeline stay disabled until the player raises Ready.
        var play = new Button { Content = "Play", IsEnabled = false, MinWidth = 64 };
        var timeline = new Slider { Minimum = 0, Maximum = 1, IsEnabled = false, VerticalAlignment = VerticalAlignment.Center };
        var time = new TextBlock { Text = MediaTime.Label(TimeSpan.Zero, TimeSpan.Zero), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var surface = new VideoSurface { IsVisible = media.IsVideo, MinHeight = media.IsVideo ? 200 : 0 };
        // The timer sets this around its own slider write, and the PropertyChanged handler below
        // reads it.
        var showing = false;

        // Sound needs no window to play in.
        if (media.IsVideo) surface.Created += Start;
        else Dispatcher.UIThread.Post(() => Start(0));
        void Start(nint handle)
        {
            // The surface event or posted call can arrive after the data context has moved on.
            // Opening then would leave a player for a file that is no longer shown.
            if (!ReferenceEquals(DataContext, media)) return;
            // Sound passes a handle of 0, since no surface is created for it.
            try { _player = MediaFoundationPlayer.Open(media.FilePath, handle); }
            catch (Exception error) when (error is System.Runtime.InteropServices.COMException or IOException)
            {
                // Only COM and IO failures fall back to the description; any other exception
                // propagates.
                Content = Describe(media);
                return;
            }
            _player.Ready += (_, _) => Dispatcher.UIThread.Post(() => { play.IsEnabled = true; timeline.IsEnabled = true; });
            _player.StateChanged += (_, _) => Dispatcher.UIThread.Post(() => play.Content = _player?.IsPlaying == true ? "Pause" : "Play");
            _player.Failed += (_, _) => Dispatcher.UIThread.Post(() => Content = Describe(media));
            // Polls four times a second at background priority and skips ticks until the player is
            // ready.
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) =>
            {
                if (_player is not { IsReady: true } player) return;
                showing = true;
                timeline.Value = MediaTime.Fraction(player.Position, player.Duration);
                time.Text = MediaTime.Label(player.Position, player.Duration);
                showing = false;
            });
            _timer.Start();
        }
        play.Click += (_, _) =>
        {
            if (_player?.IsPlaying == true) _player.Pause();
            else _player?.Play();
        };
        // Only a move by the user seeks; the timer's own updates do not.
        timeline.PropertyChanged += (_, change) =>
        {
            if (change.Property == Slider.ValueProperty && !showing && _player is { } player)
                player.Position = MediaTime.AtFraction(timeline.Value, player.Duration);
        };
        surface.SizeChanged += (_, _) => _player?.UpdateVideo();

        var controls = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Children = { play, time, timeline } };
        DockPanel.SetDock(play, Dock.Left);
        DockPanel.SetDock(time, Dock.Right);
        time.Margin = new Thickness(8, 0, 0, 0);
        timeline.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(controls, Dock.Bottom);
        // The controls are added first so they take the bottom strip, and the last child fills
        // what remains.
        return new DockPanel { Children = { controls, media.IsVideo ? surface : Describe(media) } };
    }

    private void Stop()
    {
        _timer?.Stop();
        _timer = null;
        // _player is only ever created on Windows, so off Windows it is already null here.
        if (OperatingSystem.IsWindows()) _player?.Dispose();
        _player = null;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Leaving the visual tree releases the player even when the data context has not changed.
        Stop();
    }

    /// <summary>The native window the video is drawn into.</summary>
    private sealed class VideoSurface : NativeControlHost
    {
        public event Action<nint>? Created;

        protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
        {
            var handle = base.CreateNativeControlCore(parent);
            // Posted so Created fires after the native handle has been created and returned,
            // before Start opens the player into it.
            Dispatcher.UIThread.Post(() => Created?.Invoke(handle.Handle));
            return handle;
        }
    }
}
