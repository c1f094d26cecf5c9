/*
 * Computes SHA-256 or MD5 digests of a stream's remaining bytes with PCLCrypto and returns them as
 * lowercase hex. Both public methods delegate to private workers that repeat the same steps: open
 * the algorithm, pump the stream into a hashing stream, then format the digest.
 */
using PCLCrypto;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Bradano.Meps.XPlat.IO {
    public static class CryptoEx {
        public static Task<string> ComputeSha256Hex(this Stream stream) {
            return PlatformComputeSha256Hex(stream);
        }

        public static Task<string> ComputeMd5Hex(this Stream stream) {
            return PlatformComputeMd5Hex(stream);
        }

        private static async Task<string> PlatformComputeSha256Hex(Stream stream) {
            IHashAlgorithmProvider algorithm = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Sha256);
            CryptographicHash hasher = algorithm.CreateHash();
            // The CryptoStream passes every byte to the hasher and discards the output into
            // Stream.Null. Disposing it before GetValueAndReset flushes the final block into the
            // digest. The copy starts at the stream's current position and leaves the stream open.
            using (CryptoStream hashingStream = new CryptoStream(Stream.Null, hasher, CryptoStreamMode.Write)) {
                await stream.CopyToAsync(hashingStream).ConfigureAwait(false);
            }

            byte[] hashValue = hasher.GetValueAndReset();
            StringBuilder hashString = new StringBuilder();
            // Each byte becomes two lowercase hex digits, e.g. 0x0A gives "0a", so SHA-256 yields
            // 64 characters and MD5 32.
            for (int i = 0; i < hashValue.Length; i++) {
                hashString.Append(hashValue[i].ToString("x2"));
            }
            return hashString.ToString();
        }

        private static async Task<string> PlatformComputeMd5Hex(Stream stream) {
            IHashAlgorithmProvider algorithm = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Md5);
            CryptographicHash hasher = algorithm.CreateHash();
            using (CryptoStream hashingStream = new CryptoStream(Stream.Null, hasher, CryptoStreamMode.Write)) {
                await stream.CopyToAsync(hashingStream).ConfigureAwait(false);
            }

            byte[] hashValue = hasher.GetValueAndReset();
            StringBuilder hashString = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++) {
                hashString.Append(hashValue[i].ToString("x2"));
            }
            return hashString.ToString();
        }
    }

}
