using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bradano.RenreRix.Core.Primitives
{
    public static class PrimitivesEx
    {
        public static byte[] GetHash(this byte[] bytes, HashAlgorithm algorithm)
        {
            using (algorithm)
            {
                return algorithm.ComputeHash(bytes);
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte.
        /// </summary>
        public static string ToHex(this byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// True when the bytes start with the gzip magic number 1F 8B.
        /// </summary>
        public static bool HasGZipHeader(this byte[] bytes)
        {
            return bytes != null && bytes.Length >= 2 && bytes[0] == 0x1F && bytes[1] == 0x8B;
        }

        /// <summary>
        /// The text without its punctuation characters, for sorting titles by their letters.
        /// </summary>
        public static string StripPunctuation(this string text)
        {
            return text == null ? null : new string(text.Where(c => !char.IsPunctuation(c)).ToArray());
        }
    }
}
