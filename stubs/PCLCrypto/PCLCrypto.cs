// Stand-in for PCLCrypto's hashing (WinRTCrypto, CryptographicHash, CryptoStream), written from this app's callers, over System.Security.Cryptography.
using System;
using System.IO;
using System.Security.Cryptography;

namespace PCLCrypto
{
    public enum HashAlgorithm
    {
        Md5,
        Sha256
    }

    public enum CryptoStreamMode
    {
        Write
    }

    public static class WinRTCrypto
    {
        public static IHashAlgorithmProviderFactory HashAlgorithmProvider { get; } = new HashAlgorithmProviderFactory();

        private sealed class HashAlgorithmProviderFactory : IHashAlgorithmProviderFactory
        {
            public IHashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm) => new AlgorithmProvider(algorithm);
        }

        private sealed class AlgorithmProvider : IHashAlgorithmProvider
        {
            private readonly HashAlgorithmName _name;

            public AlgorithmProvider(HashAlgorithm algorithm)
            {
                _name = algorithm == HashAlgorithm.Md5 ? HashAlgorithmName.MD5 : HashAlgorithmName.SHA256;
            }

            public CryptographicHash CreateHash() => new CryptographicHash(IncrementalHash.CreateHash(_name));
        }
    }

    public interface IHashAlgorithmProviderFactory
    {
        IHashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm);
    }

    public interface IHashAlgorithmProvider
    {
        CryptographicHash CreateHash();
    }

    /// <summary>
    /// A hash fed piece by piece.
    /// </summary>
    public sealed class CryptographicHash
    {
        private readonly IncrementalHash _hash;

        internal CryptographicHash(IncrementalHash hash)
        {
            _hash = hash;
        }

        /// <summary>
        /// Internal here; PCLCrypto's CryptographicHash offers a public Append(byte[]) for feeding
        /// data directly.
        /// </summary>
        internal void Append(byte[] buffer, int offset, int count) => _hash.AppendData(buffer, offset, count);

        /// <summary>
        /// The hash of everything appended so far; the hash then starts over empty.
        /// </summary>
        public byte[] GetValueAndReset() => _hash.GetHashAndReset();
    }

    /// <summary>
    /// Passes what is written on to the stream beneath and feeds it to the hash.
    /// </summary>
    public sealed class CryptoStream : Stream
    {
        private readonly Stream _stream;
        private readonly CryptographicHash _hash;

        /// <summary>
        /// The mode is ignored and the stream only writes, unlike PCLCrypto, whose CryptoStream can
        /// also hash what is read.
        /// </summary>
        public CryptoStream(Stream stream, CryptographicHash hash, CryptoStreamMode mode)
        {
            _stream = stream;
            _hash = hash;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _hash.Append(buffer, offset, count);
            _stream.Write(buffer, offset, count);
        }

        public override void Flush() => _stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
