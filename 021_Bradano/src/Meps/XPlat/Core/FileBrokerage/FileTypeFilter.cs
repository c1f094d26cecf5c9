/*
 * Flags naming the file types a pick operation may be limited to.
 */
using System;

namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// Members can be combined with bitwise OR, for example Jpeg | Png gives 2 | 16 = 18; the
    /// values start at 2, so 0 and 1 name no type.
    /// </summary>
    [Flags]
    public enum FileTypeFilter
    {
        Jpeg = 1 << 1, // 0000000000000000000000000000010
        Mpeg4 = 1 << 2, // 0000000000000000000000000000100
        Mp3 = 1 << 3, // 0000000000000000000000000001000
        Png = 1 << 4, // 0000000000000000000000000010000
        Renrerix = 1 << 5, // 0000000000000000000000000100000
        Jwpub = 1 << 6  // 0000000000000000000000001000000
    }
}
