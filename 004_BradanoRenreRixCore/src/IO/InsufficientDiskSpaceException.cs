using System.IO;

namespace Bradano.RenreRix.Core.IO
{
    /// <summary>
    /// Thrown when a download or copy would not fit in the free space of its volume.
    /// </summary>
    public class InsufficientDiskSpaceException : IOException
    {
        public InsufficientDiskSpaceException()
            : base("Insufficient disk space")
        {
        }
    }
}
