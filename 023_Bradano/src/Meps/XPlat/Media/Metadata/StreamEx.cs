/*
 * Detects a stream's media format by rewinding to the start, reading exactly 12 bytes and matching
 * them against the ByteEx signature table.
 */
using System;
using System.IO;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    internal static class StreamEx
    {
        public static MediaFormat ParseMediaFormat(this Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // Shorter streams are reported Unknown without reading, since the matcher expects a
            // full 12-byte buffer.
            if (stream.Length < 12)
            {
                return MediaFormat.Unknown;
            }

            stream.Position = 0;

            return stream.ReadToBuffer(12).ParseMediaFormat();
        }

        private static byte[] ReadToBuffer(this Stream stream, int count)
        {
            var buffer = new byte[count];

            var totalRead = 0;

            while (totalRead < count)
            {
                // Read may return fewer bytes than asked, so the loop continues; a zero return
                // means the stream ended early.
                var read = stream.Read(buffer, totalRead, count - totalRead);

                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                totalRead += read;
            }

            return buffer;
        }
    }
}
