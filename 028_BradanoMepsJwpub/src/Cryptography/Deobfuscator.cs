using System;

namespace Bradano.Meps.Jwpub.Cryptography
{
    public interface IDeobfuscator
    {
        byte[] Deobfuscate(byte[] data);
    }

    /// <summary>
    /// Files that the app keeps hidden (the endpoint configuration) are not decoded by this
    /// project: Deobfuscate always fails, so what reads such a file goes on without it.
    /// </summary>
    public sealed class Deobfuscator : IDeobfuscator
    {
        private readonly string _key;

        private Deobfuscator(string key) => _key = key;

        public static IDeobfuscator ForKey(string key) => new Deobfuscator(key);

        public byte[] Deobfuscate(byte[] data) =>
            throw new NotSupportedException($"The hidden file {_key} is not decoded: no decoder is written for it.");
    }
}
