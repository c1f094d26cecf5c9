/*
 * Computes SHA-256 and MD5 digests of a stream with PCLCrypto and returns them as lowercase hex
 * strings. Both methods copy the stream from its current position into a CryptoStream that feeds
 * the hasher and sends its output to Stream.Null, then take the hash and reset the hasher.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PCLCrypto;
namespace Bradano.Meps.XPlat.Core.IO
{
    public static class CryptoEx
    {
        public static async Task<string> ComputeSha256HexAsync(this Stream stream)
        {
            var algorithm = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Sha256);
            var hasher = algorithm.CreateHash();
            using (var cryptoStream = new CryptoStream(Stream.Null, hasher, PCLCrypto.CryptoStreamMode.Write))
            {
                // The source is read to its end and left there, so a caller must rewind it before
                // reading it again.
                await stream.CopyToAsync(cryptoStream).ConfigureAwait(false);
            }
            byte[] hash = hasher.GetValueAndReset();
            var hashString = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "x2" gives two lowercase digits per byte, so 0x0a becomes "0a", a SHA-256 result
                // is 64 characters and an MD5 result is 32.
                hashString.Append(hash[i].ToString("x2"));
            }
            return hashString.ToString();
        }
        public static async Task<string> ComputeMd5HexAsync(this Stream stream)
        {
            var algorithm = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Md5);
            var hasher = algorithm.CreateHash();
            using (var cryptoStream = new CryptoStream(Stream.Null, hasher, PCLCrypto.CryptoStreamMode.Write))
            {
                await stream.CopyToAsync(cryptoStream).ConfigureAwait(false);
            }
            byte[] hash = hasher.GetValueAndReset();
            var hashString = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                hashString.Append(hash[i].ToString("x2"));
            }
            return hashString.ToString();
        }
    }
}
