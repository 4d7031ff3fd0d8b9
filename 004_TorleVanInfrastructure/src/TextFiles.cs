using System.IO.Abstractions;
using System.Text;

namespace TorleVan.Infrastructure;

/// <summary>Plain text as it sits on disk: byte-order marks, decoding, and files not held locally.</summary>
public static class TextFiles
{
    // Set on a file whose contents live in the cloud until opened (Windows placeholders).
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>Whether reading the file would first download it.</summary>
    public static bool IsCloudOnly(IFileInfo file) =>
        (file.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

    /// <summary>Whether the bytes start with a UTF-16 byte-order mark, either way round.</summary>
    public static bool HasUtf16Mark(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) || bytes.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]);

    /// <summary>The text, UTF-16 or UTF-8 as its mark says (UTF-8 without one); bad bytes become U+FFFD.</summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        var encoding = EncodingOf(bytes, strict: false, out var mark);
        return encoding.GetString(bytes[mark..]);
    }

    /// <summary>
    /// The encoding the marks say, writing the same mark back; <paramref name="markLength"/> is the
    /// bytes the mark takes. A strict encoding throws on bytes that are not valid in it.
    /// </summary>
    internal static Encoding EncodingOf(ReadOnlySpan<byte> bytes, bool strict, out int markLength)
    {
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
        {
            markLength = 3;
            return new UTF8Encoding(true, strict);
        }
        markLength = HasUtf16Mark(bytes) ? 2 : 0;
        return markLength == 0 ? new UTF8Encoding(false, strict)
            : new UnicodeEncoding(bigEndian: bytes[0] == 0xFE, byteOrderMark: true, strict);
    }
}
