/*
 * Reads big-endian 32-bit fields at a given offset by copying four bytes, reversing them and
 * converting them, either as an integer or as a 16.16 fixed-point number divided by 65536.
 */
using System;

namespace Bradano.Meps.XPlat.Media.Parser
{
    internal static class ByteEx
    {
        public static uint GetUInt32(this byte[] data, int index)
        {
            var bytes = new byte[4];
            Array.Copy(data, index, bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        public static double GetFixedPoint32(this byte[] data, int index)
        {
            var bytes = new byte[4];
            Array.Copy(data, index, bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0) / 65536.0;
        }

        /// <summary>
        /// Signed variant: 0xFFFF0000 reads as -1.0, while the unsigned reader turns 0x00018000
        /// into 1.5.
        /// </summary>
        public static double GetSignedFixedPoint32(this byte[] data, int index)
        {
            var bytes = new byte[4];
            Array.Copy(data, index, bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToInt32(bytes, 0) / 65536.0;
        }
    }
}
