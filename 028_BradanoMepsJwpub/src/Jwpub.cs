/*
 * Entry point that hands out a new extractor on each call.
 */
using Bradano.Meps.Jwpub.Extraction;

namespace Bradano.Meps.Jwpub
{
    public static class Jwpub
    {
        public static IJwpubExtractor GetExtractor() => new JwpubExtractor();
    }
}
