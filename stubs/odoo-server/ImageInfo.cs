// Reads an image's format and size from its header, for the stand-in's caption and attachments.
namespace OdooStandIn;

internal static class ImageInfo
{
    internal static (string? Format, int? Width, int? Height) Read(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return ("PNG", BigEndian(b, 16), BigEndian(b, 20));
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            // Walk the JPEG segments to the frame header, which holds height then width.
            var i = 2;
            while (i + 9 < b.Length && b[i] == 0xFF)
            {
                var marker = b[i + 1];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return ("JPEG", b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                i += 2 + (b[i + 2] << 8 | b[i + 3]);
            }
            return ("JPEG", null, null);
        }
        return (null, null, null);
    }

    private static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
}
