// Stand-in for Java.Nio.Channels (Mono.Android): FileChannel over a FileStream.
using System;
using System.IO;

namespace Java.Nio.Channels
{
    public class FileChannel : Java.Lang.Object, IDisposable
    {
        private readonly FileStream _stream;

        internal FileChannel(FileStream stream)
        {
            _stream = stream;
        }

        public long Size() => _stream.Length;

        /// <summary>Copies up to count bytes of src, from its current position, to position here.</summary>
        public long TransferFrom(FileChannel src, long position, long count)
        {
            _stream.Position = position;
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while (total < count && (read = src._stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count - total))) > 0)
            {
                _stream.Write(buffer, 0, read);
                total += read;
            }

            return total;
        }

        protected override void Dispose(bool disposing)
        {
            _stream.Dispose();
        }
    }
}
