/*
 * Adapts a caller-owned, readable stream and a filename to the interface TagLib reads files
 * through, offering read access only.
 */
using System;
using System.IO;
using TagLib;

namespace Bradano.Meps.XPlat.Media.Metadata
{
    /// <summary>
    /// A file abstraction that wraps a stream and filename for tag lib parsing
    /// </summary>
    internal class NativeFileAbstraction : TagLib.File.IFileAbstraction
    {
        internal NativeFileAbstraction(Stream fileStream, string filename)
        {
            if (fileStream == null)
            {
                throw new ArgumentNullException(nameof(fileStream), "The stream cannot be null.");
            }

            // A disposed stream reports CanRead as false, so this check rejects it at construction
            // rather than during parsing.
            if (!fileStream.CanRead)
            {
                throw new InvalidOperationException("Stream may have been disposed.");
            }

            // An empty filename is rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException(nameof(filename), "The file path cannot be null.");
            }

            this.ReadStream = fileStream;
            this.Name = filename;
        }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public Stream ReadStream { get; }

        /// <inheritdoc />
        public Stream WriteStream =>
            throw new InvalidOperationException(
                "Writing to a media file's metadata is not currently supported in this library");

        /// <inheritdoc />
        public void CloseStream(Stream stream)
        {
        }
    }
}
