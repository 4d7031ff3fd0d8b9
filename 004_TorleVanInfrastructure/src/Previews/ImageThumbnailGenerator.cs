using SkiaSharp;

namespace TorleVan.Infrastructure.Previews;

/// <summary>Thumbnails of the image formats SkiaSharp decodes.</summary>
public static class ImageThumbnailGenerator
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".wbmp",
    };

    /// <summary>Whether the extension (".png" etc.) is one this can draw.</summary>
    public static bool CanCreate(string extension) => Extensions.Contains(extension);

    /// <summary>The image scaled to fit a <paramref name="size"/> square, as PNG; null when undecodable.</summary>
    public static byte[]? Create(string path, int size)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null) return null;
        var info = codec.Info;
        var scale = Math.Min(1f, Math.Min((float)size / info.Width, (float)size / info.Height));
        // Decoded at the nearest size the codec offers (JPEG decodes smaller for less), then scaled.
        var decodeSize = codec.GetScaledDimensions(scale);
        using var decoded = SKBitmap.Decode(codec, info.WithSize(decodeSize.Width, decodeSize.Height));
        if (decoded is null) return null;
        var target = new SKImageInfo(Math.Max(1, (int)(info.Width * scale)), Math.Max(1, (int)(info.Height * scale)),
            SKColorType.Rgba8888, SKAlphaType.Premul);
        using var scaled = decoded.Resize(target, new SKSamplingOptions(SKCubicResampler.Mitchell));
        if (scaled is null) return null;
        using var image = SKImage.FromBitmap(scaled);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png?.ToArray();
    }
}
