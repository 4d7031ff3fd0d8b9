using System.Buffers.Binary;
using System.Text;

namespace TorleVan.Infrastructure.Tags;

/// <summary>
/// The smallest useful subset of Apple's binary property lists: 'bplist00'
/// parsing and writing of strings at any offset width. This is the
/// format of the com.apple.metadata:_kMDItemUserTags value that Finder stores in
/// extended attributes.
/// </summary>
internal static class BinaryPropertyList
{
    private static ReadOnlySpan<byte> Magic => "bplist00"u8;

    public static IReadOnlyList<string>? ReadStringArray(byte[] data)
    {
        try
        {
            // 40 bytes is the 8-byte header plus the 32-byte trailer.
            if (data.Length < 40 || !data.AsSpan(0, 8).SequenceEqual(Magic)) return null;

            // The trailer is big-endian: byte 6 is the offset-table entry width and byte 7 the
            // object-reference width. Then come the 8-byte object count, the top object index and
            // the offset-table position.
            var tail = data.AsSpan(^32);
            var offsetSize = tail[6];
            var refSize = tail[7];
            var count = (int)BinaryPrimitives.ReadUInt64BigEndian(tail[8..]);
            var topObject = (int)BinaryPrimitives.ReadUInt64BigEndian(tail[16..]);
            var tableOffset = (int)BinaryPrimitives.ReadUInt64BigEndian(tail[24..]);

            int Offset(int index) =>
                (int)ReadUnsigned(data, tableOffset + index * offsetSize, offsetSize);

            if (topObject >= count) return null;

            var marker = Offset(topObject);
            if (data[marker] >> 4 != 0xA) return null; // not an array

            var (length, items) = Length(data, marker);
            var result = new List<string>(length);
            for (var index = 0; index < length; index++)
            {
                var reference = (int)ReadUnsigned(
                    data, items + index * refSize, refSize);
                var element = Offset(reference);
                var (textLength, textStart) = Length(data, element);

                // Type 5 is ASCII with a byte length. Type 6 is UTF-16 big-endian with a length in
                // code units, hence the doubling.
                result.Add((data[element] >> 4) switch
                {
                    5 => Encoding.ASCII.GetString(data, textStart, textLength),
                    6 => Encoding.BigEndianUnicode.GetString(
                        data, textStart, textLength * 2),
                    _ => throw new FormatException("Not a string."),
                });
            }

            return result;
        }
        catch (Exception exception) when (
            exception is FormatException or ArgumentException
                or IndexOutOfRangeException or OverflowException)
        {
            // An attribute we did not write (another tool, or a corrupt file)
            // is simply not a label set.
            return null;
        }
    }

    /// <summary>
    /// A 'bplist00' holding one array of strings: object 0 is the array, objects 1..n its
    /// strings, ASCII when every character is, UTF-16 big-endian otherwise.
    /// </summary>
    public static byte[] WriteStringArray(IReadOnlyList<string> strings)
    {
        var output = new MemoryStream();
        output.Write(Magic);
        var count = strings.Count + 1;
        var refSize = count < 256 ? 1 : 2;
        var offsets = new List<long> { output.Position };

        WriteMarker(output, 0xA, strings.Count);
        for (var index = 1; index < count; index++) WriteUnsigned(output, (ulong)index, refSize);

        foreach (var text in strings)
        {
            offsets.Add(output.Position);
            if (Ascii.IsValid(text))
            {
                WriteMarker(output, 5, text.Length);
                output.Write(Encoding.ASCII.GetBytes(text));
            }
            else
            {
                WriteMarker(output, 6, text.Length);
                output.Write(Encoding.BigEndianUnicode.GetBytes(text));
            }
        }

        var tableOffset = output.Position;
        var offsetSize = tableOffset < 256 ? 1 : tableOffset < 65536 ? 2 : 4;
        foreach (var offset in offsets) WriteUnsigned(output, (ulong)offset, offsetSize);

        // The trailer: six unused bytes, the two widths, then object count, top object (the
        // array, 0) and the offset table's position, eight bytes each.
        output.Write(new byte[6]);
        output.WriteByte((byte)offsetSize);
        output.WriteByte((byte)refSize);
        WriteUnsigned(output, (ulong)count, 8);
        WriteUnsigned(output, 0, 8);
        WriteUnsigned(output, (ulong)tableOffset, 8);
        return output.ToArray();
    }

    private static (int Length, int Start) Length(byte[] data, int at)
    {
        // A low nibble of 0-14 is the length itself. 0xF means an integer object follows, with
        // 0x1n holding 2^n bytes. Example: 5F 10 14 is a 20-byte ASCII string starting three bytes
        // in.
        var small = data[at] & 0xF;
        if (small != 0xF) return (small, at + 1);

        if (data[at + 1] >> 4 != 1) throw new FormatException("Bad length.");
        var size = 1 << (data[at + 1] & 0xF);
        return ((int)ReadUnsigned(data, at + 2, size), at + 2 + size);
    }

    private static void WriteMarker(Stream output, int type, int length)
    {
        // Mirrors Length: a type-5 string of length 300 becomes 5F 11 01 2C.
        if (length < 15)
        {
            output.WriteByte((byte)((type << 4) | length));
            return;
        }

        output.WriteByte((byte)((type << 4) | 0xF));
        if (length < 256)
        {
            output.WriteByte(0x10); // one-byte integer
            output.WriteByte((byte)length);
        }
        else
        {
            output.WriteByte(0x11); // two-byte integer
            WriteUnsigned(output, (ulong)length, 2);
        }
    }

    private static ulong ReadUnsigned(byte[] data, int at, int size)
    {
        ulong value = 0;
        // Big-endian, most significant byte first. A size of 0 yields 0.
        for (var index = 0; index < size; index++) value = (value << 8) | data[at + index];
        return value;
    }

    private static void WriteUnsigned(Stream output, ulong value, int size)
    {
        for (var index = size - 1; index >= 0; index--)
            output.WriteByte((byte)(value >> (8 * index)));
    }
}
