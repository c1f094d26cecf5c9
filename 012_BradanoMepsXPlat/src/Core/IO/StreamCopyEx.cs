using System;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;

namespace Bradano.Meps.XPlat.Core.IO {
    public static class StreamCopyEx {

        /// <summary>
        /// Copies the contents of one <see cref="Stream"/> to another, supplying current progress as a value in 0.0..1.0 after each chunk is copied.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination) {
            return source.CopyToWithProgress(destination, null, null);
        }

        /// <summary>
        /// Copies the contents of one <see cref="Stream"/> to another, supplying current progress as a value in 0.0..1.0 after each chunk is copied.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="cancellationToken">A cancellation token to stop the copy (cancels at the point of writing)</param>
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, CancellationToken cancellationToken) {
            return source.CopyToWithProgress(destination, null, cancellationToken);
        }

        /// <summary>
        /// Copies the contents of one <see cref="Stream"/> to another, supplying current progress as a value in 0.0..1.0 after each chunk is copied.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="nonSeekableSourceSize">Optional size of an unseekable source stream.</param>
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, long nonSeekableSourceSize) {
            // The cast to long? selects the internal overload; without it this call would resolve
            // to itself.
            return source.CopyToWithProgress(destination, (long?)nonSeekableSourceSize);
        }

        /// <summary>
        /// Copies the contents of one <see cref="Stream"/> to another, supplying current progress as a value in 0.0..1.0 after each chunk is copied.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="cancellationToken">A cancellation token to stop the copy (cancels at the point of writing)</param>
        /// <param name="nonSeekableSourceSize">Optional size of an unseekable source stream.</param>
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, long nonSeekableSourceSize, CancellationToken cancellationToken) {
            return source.CopyToWithProgress(destination, (long?)nonSeekableSourceSize, cancellationToken);
        }

        /// <summary>
        /// Copies the contents of one <see cref="Stream"/> to another, supplying current progress as a value in 0.0..1.0 after each chunk is copied.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        /// <param name="cancellationToken">A cancellation token to stop the copy (cancels at the point of writing)</param>
        /// <param name="nonseekableSourceSize">Optional size of an unseekable source stream.</param>
        /// <param name="scheduler">The scheduler on which to perform the copy</param>
        internal static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, long? nonseekableSourceSize = null, CancellationToken? cancellationToken = null, IScheduler scheduler = null) {
            destination = destination ?? throw new ArgumentNullException(nameof(destination));

            // Progress divides by the size, so a non-seekable source needs a nonzero size. A
            // seekable empty source gives size 0: the loop never runs and only the leading 0 is
            // emitted.
            if (!source.CanSeek && (nonseekableSourceSize == null || nonseekableSourceSize == 0)) {
                throw new ArgumentException("source must be seekable else nonseekableSourceSize must be set");
            }

            long? size = source.CanSeek ? source.Length : nonseekableSourceSize;
            long bytesCopied = 0;
            // This matches the Stream.CopyTo default and stays under the 85,000-byte large object
            // heap threshold.
            byte[] buffer = new byte[81920];
            int read = 0;

            // Generate checks the condition and runs the selector on the initial state before any
            // Read. So the first pass writes zero bytes and yields 0.0. After that, each pass
            // reads one chunk and writes it. The selector ignores the state; the chunk length travels
            // through the captured read variable. The state starts at -1 and then holds each Read
            // result, so a Read of 0 bytes ends the loop.
            return Observable.Generate(
                -1,
                r => r != 0 && bytesCopied < size && cancellationToken?.IsCancellationRequested != true,
                r => read = source.Read(buffer, 0, buffer.Length),
                r => {
                    destination.Write(buffer, 0, read);
                    bytesCopied += read;
                    // For a 200,000-byte source this yields 0.4096, 0.8192 and then 1.0, after
                    // chunks of 81,920, 81,920 and 36,160 bytes.
                    return (double)bytesCopied / size.Value;
                },
                scheduler ?? Scheduler.Default
            )
                .StartWith(0)
                .Publish()
                .RefCount();
        }
    }
}
