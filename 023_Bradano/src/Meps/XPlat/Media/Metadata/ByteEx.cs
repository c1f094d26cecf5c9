/*
 * Recognises a media format from the leading bytes of a file by comparing a fixed buffer against a
 * table of signatures, each a byte sequence expected at a given offset. StreamEx reads the first
 * 12 bytes of a stream and passes them to ParseMediaFormat, which returns the format of the first
 * signature that matches.
 */
using System.Collections.Generic;
using System.Linq;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    internal static class ByteEx
    {
        /// <summary>
        /// Offset-0 signatures test the very start of the file, while the offset-4 ones skip the
        /// leading four bytes. The longest entries end at byte 4 + 8 = 12, which is exactly the
        /// buffer size StreamEx supplies. Several keys map to the same format.
        /// </summary>
        private static readonly IReadOnlyDictionary<FileSignature, MediaFormat> _signatureLookup =
            new Dictionary<FileSignature, MediaFormat>
            {
                [new FileSignature(0, new byte[] { 0xFF, 0xD8, 0xFF })] = MediaFormat.Jpeg,
                [new FileSignature(0, new byte[] { 0x89, 0x50, 0x4E, 0x47 })] = MediaFormat.Png,

                // ftyp box specifiers from https://mp4ra.org/#/brands
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x68, 0x65, 0x69, 0x63 })] = MediaFormat.HeicImage,   // 'heic'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x6D, 0x69, 0x66, 0x31 })] = MediaFormat.HeifImage,    // 'mif1'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x6D, 0x73, 0x66, 0x31 })] = MediaFormat.HeifSeqImage, // 'msf1'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x68, 0x65, 0x69, 0x73 })] = MediaFormat.HeifSeqImage, // 'heis'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x68, 0x65, 0x76, 0x63 })] = MediaFormat.HeifSeqImage, // 'hevc'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D })] = MediaFormat.Mp4,          // 'isom'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x6D, 0x70, 0x34, 0x32 })] = MediaFormat.Mp4,          // 'mp42'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x4D, 0x53, 0x4E, 0x56 })] = MediaFormat.Mp4,          // 'MSNV'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x4D, 0x34, 0x56, 0x20 })] = MediaFormat.Mp4,          // 'M4V '
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x71, 0x74, 0x20, 0x20 })] = MediaFormat.QuickTime,    // 'qt  '
                [new FileSignature(4, new byte[] { 0x6D, 0x6F, 0x6F, 0x76 })] = MediaFormat.QuickTime,                            // 'moov'
                [new FileSignature(4, new byte[] { 0x66, 0x72, 0x65, 0x65 })] = MediaFormat.QuickTime,                            // 'free'
                [new FileSignature(4, new byte[] { 0x66, 0x74, 0x79, 0x70, 0x33, 0x67 })] = MediaFormat.ThreeGpp,                 // '3g'
            };

        /// <summary>
        /// Returns the value of the first matching entry in enumeration order; when none match,
        /// FirstOrDefault gives a default pair, so the result is the default MediaFormat value.
        /// </summary>
        public static MediaFormat ParseMediaFormat(this byte[] buffer) => _signatureLookup.FirstOrDefault(entry => entry.Key.MatchesBuffer(buffer)).Value;

        private sealed class FileSignature
        {
            private readonly int _byteOffset;
            private readonly byte[] _signature;

            public FileSignature(int byteOffset, byte[] signature)
            {
                _byteOffset = byteOffset;
                _signature = signature;
            }

            /// <summary>
            /// Compares byte by byte from the offset and stops at the first difference; the buffer
            /// must hold at least offset plus signature length bytes, e.g. 4 + 4 = 8 for a
            /// four-byte entry.
            /// </summary>
            public bool MatchesBuffer(byte[] buffer)
            {
                for (var i = 0; i < _signature.Length; i++)
                {
                    if (_signature[i] != buffer[i + _byteOffset])
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
