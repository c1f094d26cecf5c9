using System;

namespace Bradano.Meps.XPlat.Media.Parser
{
    /// <summary>
    /// How the reader treats an atom: skip it, descend into its children, or keep its payload.
    /// </summary>
    [Flags]
    public enum AtomTypeFlags
    {
        Default = 0,
        Container = 1,
        Data = 2,
        SkipInitialBytes = 4,
    }
}
