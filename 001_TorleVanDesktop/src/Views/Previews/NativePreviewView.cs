using System;
using System.Threading;
using Avalonia.Controls;
using TorleVan.Core.Models;
using TorleVan.Desktop.Platform.MacOS;
using TorleVan.Desktop.Platform.Windows;

namespace TorleVan.Desktop.Views.Previews;

/// <summary>
/// A file shown by the system's own preview handler on Windows, or by Quick Look on macOS. Where there is
/// none, or it fails, the preview's own fallback is loaded and shown through the preview pane's templates
/// instead.
/// </summary>
public sealed class NativePreviewView : UserControl
{
    private CancellationTokenSource? _loading;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _loading?.Cancel();
        _loading = null;
        Content = null;
        if (DataContext is not NativePreview preview) return;
        if (OperatingSystem.IsWindows() && Guid.TryParse(preview.HandlerId, out var handler))
        {
            var host = new PreviewHandlerHost(preview.FilePath, handler);
            host.Failed += (_, _) => ShowFallback(preview);
            Content = host;
        }
        else if (OperatingSystem.IsMacOS())
        {
            var host = new QuickLookHost(preview.FilePath);
            host.Failed += (_, _) => ShowFallback(preview);
            Content = host;
        }
        else ShowFallback(preview);
    }

    private async void ShowFallback(NativePreview preview)
    {
        var loading = _loading = new CancellationTokenSource();
        Content = new ProgressBar { IsIndeterminate = true, Width = 120, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        try
        {
            var fallback = await preview.LoadFallbackAsync(loading.Token);
            // Another file may have been chosen meanwhile; it owns the view then.
            if (loading == _loading) Content = new ContentControl { Content = fallback };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (loading == _loading) Content = new TextBlock { Text = "This file can't be previewed.", Classes = { "secondary" } };
        }
        catch (OperationCanceledException) { }
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _loading?.Cancel();
    }
}
