using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorleVan.Core.Models;

namespace TorleVan.Desktop.Views.Previews;

public sealed class ImagePreviewView : UserControl
{
    /// <summary>
    /// Photos from a phone run to twelve and a half megapixels. Decoding one at
    /// full size reserved half a gigabyte and took seconds, so images are
    /// decoded at roughly what the panel can show instead.
    /// </summary>
    private const int MaxPixelWidth = 2048;

    private readonly Image _image;
    private readonly TextBlock _error;
    private int _version;

    public ImagePreviewView()
    {
        _image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        _error = new TextBlock { Text = "This image can't be shown.", IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _error.Classes.Add("secondary");

        Content = new Panel { Children = { _image, _error } };
    }

    protected override async void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Each change bumps the version; only the load whose version still matches may touch the
        // view.
        var version = ++_version;

        (_image.Source as IDisposable)?.Dispose();
        _image.Source = null;
        _error.IsVisible = false;

        if (DataContext is not ImagePreview preview)
        {
            return;
        }

        try
        {
            var bitmap = await Task.Run(() => Decode(preview));

            // The selection may have changed while the image was being read and
            // decoded; a newer one owns the view then.
            if (version != _version)
            {
                bitmap.Dispose();
                return;
            }

            _image.Source = bitmap;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure from a superseded load stays silent so it cannot flag the newer image.
            if (version == _version)
            {
                _error.IsVisible = true;
            }
        }
    }

    private static Bitmap Decode(ImagePreview preview)
    {
        using Stream source = preview.EncodedImage is { } bytes
            ? new MemoryStream(bytes)
            : new FileStream(preview.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        var bitmap = new Bitmap(source);
        if (bitmap.PixelSize.Width <= MaxPixelWidth)
        {
            return bitmap;
        }

        // `Uniform` without upscaling means the panel can never exceed the
        // image's own size, so nothing beyond this width is ever shown.
        using (bitmap)
        {
            // Height keeps the aspect ratio: a 4000 by 3000 photo becomes 2048 by 1536. Math.Max
            // guards very wide images against rounding to zero.
            var height = (int)Math.Round(bitmap.PixelSize.Height * (double)MaxPixelWidth / bitmap.PixelSize.Width);
            return bitmap.CreateScaledBitmap(new PixelSize(MaxPixelWidth, Math.Max(1, height)), BitmapInterpolationMode.HighQuality);
        }
    }
}
