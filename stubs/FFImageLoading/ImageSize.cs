// Part of the FFImageLoading stand-in: reads the pixel size of PNG, GIF and JPEG images from their
// headers.
namespace FFImageLoading
{
    internal static class ImageSize
    {
        public static bool TryRead(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null || d.Length < 10)
            {
                return false;
            }
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
            {
                // IHDR is the first chunk: width and height big-endian after its type.
                width = BigEndian(d, 16, 4);
                height = BigEndian(d, 20, 4);
                return width > 0 && height > 0;
            }
            if (d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F')
            {
                width = d[6] | (d[7] << 8);
                height = d[8] | (d[9] << 8);
                return width > 0 && height > 0;
            }
            if (d[0] == 0xFF && d[1] == 0xD8)
            {
                var i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF)
                    {
                        return false;
                    }
                    var marker = d[i + 1];
                    if (marker == 0xFF)
                    {
                        i++;
                        continue;
                    }
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    {
                        i += 2;
                        continue;
                    }
                    // Start-of-frame markers hold the size; C4, C8 and CC are other tables.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = BigEndian(d, i + 5, 2);
                        width = BigEndian(d, i + 7, 2);
                        return width > 0 && height > 0;
                    }
                    i += 2 + BigEndian(d, i + 2, 2);
                }
            }
            return false;
        }

        private static int BigEndian(byte[] d, int offset, int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                value = (value << 8) | d[offset + i];
            }
            return value;
        }
    }
}
