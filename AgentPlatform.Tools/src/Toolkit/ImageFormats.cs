using System.Buffers.Binary;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Reads an image's format and pixel size from its header bytes (png, jpeg, gif, webp, bmp),
/// without decoding the image.
/// </summary>
public static class ImageFormats
{
    /// <summary>The media type the bytes actually are, whatever the file is called; null when unknown.</summary>
    public static string? MediaType(ReadOnlySpan<byte> data) =>
        data.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) ? "image/png"
        : data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]) ? "image/jpeg"
        : data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8) ? "image/gif"
        : data.Length >= 12 && data.StartsWith("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8) ? "image/webp"
        : data.StartsWith("BM"u8) ? "image/bmp"
        : null;

    /// <summary>Width and height in pixels, or null when the header is not one of the known formats or is cut short.</summary>
    public static (int Width, int Height)? Size(ReadOnlySpan<byte> data)
    {
        (int Width, int Height) size = MediaType(data) switch
        {
            "image/png" when data.Length >= 24 => (BinaryPrimitives.ReadInt32BigEndian(data[16..]), BinaryPrimitives.ReadInt32BigEndian(data[20..])),
            "image/gif" when data.Length >= 10 => (BinaryPrimitives.ReadUInt16LittleEndian(data[6..]), BinaryPrimitives.ReadUInt16LittleEndian(data[8..])),
            "image/bmp" => Bmp(data),
            "image/webp" => WebP(data),
            "image/jpeg" => Jpeg(data),
            _ => (0, 0),
        };
        return size is ( > 0, > 0) ? size : null;
    }

    private static (int, int) Bmp(ReadOnlySpan<byte> data)
    {
        if (data.Length < 26)
        {
            return (0, 0);
        }

        // The old OS/2 header (12 bytes) has 16-bit sizes; later ones 32-bit, with a negative
        // height for a top-down bitmap.
        return BinaryPrimitives.ReadInt32LittleEndian(data[14..]) == 12
            ? (BinaryPrimitives.ReadUInt16LittleEndian(data[18..]), BinaryPrimitives.ReadUInt16LittleEndian(data[20..]))
            : (BinaryPrimitives.ReadInt32LittleEndian(data[18..]), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data[22..])));
    }

    private static (int, int) WebP(ReadOnlySpan<byte> data)
    {
        if (data.Length < 30)
        {
            return (0, 0);
        }

        var chunk = data[12..16];
        if (chunk.SequenceEqual("VP8 "u8))
        {
            // Lossy: a 3-byte frame tag and the 9D 01 2A start code come before the 14-bit sizes.
            return (BinaryPrimitives.ReadUInt16LittleEndian(data[26..]) & 0x3FFF, BinaryPrimitives.ReadUInt16LittleEndian(data[28..]) & 0x3FFF);
        }

        if (chunk.SequenceEqual("VP8L"u8))
        {
            // Lossless: after the 0x2F signature, width-1 and height-1 as two 14-bit fields.
            var bits = BinaryPrimitives.ReadUInt32LittleEndian(data[21..]);
            return ((int)(bits & 0x3FFF) + 1, (int)((bits >> 14) & 0x3FFF) + 1);
        }

        if (chunk.SequenceEqual("VP8X"u8))
        {
            // Extended: the canvas width-1 and height-1 as 24-bit fields.
            return (1 + data[24] + (data[25] << 8) + (data[26] << 16), 1 + data[27] + (data[28] << 8) + (data[29] << 16));
        }

        return (0, 0);
    }

    private static (int, int) Jpeg(ReadOnlySpan<byte> data)
    {
        // Walks the marker segments to the first start-of-frame, which holds the size.
        var i = 2;
        while (i + 3 < data.Length)
        {
            if (data[i] != 0xFF)
            {
                return (0, 0);
            }

            var marker = data[i + 1];
            if (marker == 0xFF)
            {
                i++; // fill byte
                continue;
            }

            if (marker is 0x01 or (>= 0xD0 and <= 0xD8))
            {
                i += 2; // markers without a length
                continue;
            }

            if (marker is 0xD9 or 0xDA)
            {
                return (0, 0); // end of image or start of scan before any frame header
            }

            // SOF0-SOF15, except DHT (C4), JPG (C8) and DAC (CC), which share the range.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                return i + 9 <= data.Length
                    ? (BinaryPrimitives.ReadUInt16BigEndian(data[(i + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(data[(i + 5)..]))
                    : (0, 0);
            }

            i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]);
        }

        return (0, 0);
    }
}
