using System.Threading.Tasks;
using Bradano.RenreRix.Core.IO;

namespace Bradano.RenreRix.Core
{
    public static class FileEx
    {
        /// <summary>
        /// Replaces the file's contents with the bytes; the file must exist.
        /// </summary>
        public static async Task WriteAllBytesAsync(this IFile file, byte[] bytes)
        {
            using (var stream = await file.OpenAsync(FileAccess.ReadAndWrite).ConfigureAwait(false))
            {
                stream.SetLength(0);
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
        }
    }
}
