/*
 * Copies one stream into another and reports progress as an observable of the fraction copied,
 * from 0 up to 1. Every public overload forwards to one internal method that takes an optional
 * size, cancellation token and scheduler. The size comes from Length for a seekable source and
 * from the caller otherwise. The copy stops when a read returns zero, when the size is reached or
 * when cancellation is requested.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
namespace Bradano.Meps.XPlat.Core.IO
{
    public static class StreamEx
    {
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination)
            => source.CopyToWithProgress(destination: destination, nonSeekableSourceSize: default, cancellationToken: default, null);
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, CancellationToken cancellationToken)
            => source.CopyToWithProgress(destination: destination, nonSeekableSourceSize: default, cancellationToken: cancellationToken, null);
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, long nonSeekableSourceSize)
            => source.CopyToWithProgress(destination: destination, nonSeekableSourceSize: nonSeekableSourceSize, cancellationToken: default, null);
        public static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, long nonSeekableSourceSize, CancellationToken cancellationToken)
            => source.CopyToWithProgress(destination: destination, nonSeekableSourceSize: nonSeekableSourceSize, cancellationToken: cancellationToken, null);

        internal static IObservable<double> CopyToWithProgress(this Stream source, Stream destination, long? nonSeekableSourceSize = default, CancellationToken? cancellationToken = default, System.Reactive.Concurrency.IScheduler scheduler = null)
        {
            destination = destination ?? throw new ArgumentNullException(nameof(destination));
            // A seekable source always passes this check. A non-seekable one needs a nonzero size,
            // which the first two public overloads never supply.
            if (!(source.CanSeek || nonSeekableSourceSize.GetValueOrDefault() != 0))
            {
                throw new ArgumentException("source must be seekable else nonSeekableSourceSize must be set");
            }
            // An empty seekable source gives size 0, so the condition fails at once and
            // subscribers see only the initial 0.
            long? size = source.CanSeek ? (long?)source.Length : nonSeekableSourceSize;

            long bytesCopied = 0;
            byte[] buffer = new byte[4096 * 20];
            int read = 0;
            // Nothing is copied until subscribed; Publish and RefCount share one copy among
            // concurrent subscribers, run on Scheduler.Default unless a scheduler is given. The
            // state is the last read count (-1 before the first read), so the copy also ends at the
            // end of a source shorter than its size.
            return
                Observable.Generate(
                    -1,
                    x => x != 0 && bytesCopied < size && cancellationToken?.IsCancellationRequested != true,
                    x => read = source.Read(buffer: buffer, offset: 0, count: buffer.Length),
                    x =>
                    {
                        // Generate runs this step before the next read, so it writes the bytes
                        // from the previous read. For a 100,000-byte source and the 81,920-byte
                        // buffer, the first call writes nothing and emits 0, then 0.8192, then 1.0
                        // after 18,080 bytes; the next read returns 0 and ends the sequence.
                        destination.Write(buffer: buffer, offset: 0, count: read);
                        bytesCopied += read;
                        return (double)bytesCopied / size.Value;
                    },
                    scheduler ?? System.Reactive.Concurrency.Scheduler.Default)
                .StartWith(0)
                .Publish()
                .RefCount();
        }
    }
}
