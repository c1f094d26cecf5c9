using System;
using System.Drawing;
using Bradano.RenreRix.Meps.JWMedia;

namespace Bradano.RenreRix.Meps.Utility
{
    public static class KeySymbolExtensions
    {
        /// <summary>
        /// Songbook media are kept apart from other publications' media: their document ids are
        /// shared between songbooks.
        /// </summary>
        public static bool IsSongbookKeySymbol(this string keySymbol) => Array.IndexOf(MediaKey.SongbookSymbols, keySymbol) >= 0;
    }

    public static class SizeEx
    {
        /// <summary>
        /// Width over height.
        /// </summary>
        public static double GetAspectRatio(this SizeF size) => size.Width / (double)size.Height;
    }
}
