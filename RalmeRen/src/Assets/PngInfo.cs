namespace RalmeRen.Assets;

/// <summary>Pure PNG dimension probe.</summary>
public static class PngInfo
{
    /// <summary>The 8-byte PNG signature that opens every valid PNG file.</summary>
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Reads width and height from the IHDR chunk a PNG opens with; both 24-byte shape
    /// and signature are checked, and dimensions must be positive.
    /// </summary>
    /// <param name="path">File to probe.</param>
    /// <param name="width">Pixel width from IHDR.</param>
    /// <param name="height">Pixel height from IHDR.</param>
    /// <returns>True when a well-formed IHDR was read; false on IO error or malformed header.</returns>
    public static bool TryReadSize(string path, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Only IO and access errors become false; any other exception reaches the caller.
        try
        {
            using var file = File.OpenRead(path);
            // Holds the 8-byte signature, the 4-byte chunk length, the 4-byte chunk type, then
            // width and height as 4 bytes each.
            Span<byte> header = stackalloc byte[24];
            if (file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                return false;
            if (!header[..8].SequenceEqual(Signature))
                return false;
            if (header[12] != (byte)'I' || header[13] != (byte)'H' || header[14] != (byte)'D' || header[15] != (byte)'R')
                return false;

            // Big-endian as in PNG: bytes 00 00 01 00 give 256. A set top bit makes the int
            // negative, which the positive check below rejects.
            width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            return width > 0 && height > 0;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
