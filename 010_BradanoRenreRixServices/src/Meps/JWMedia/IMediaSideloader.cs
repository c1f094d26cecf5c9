/*
 * Declares matching of sideloaded files to known media. A batch overload streams MediaSideload
 * results and receives the CancellationTokenSource itself rather than a token. Single-file
 * overloads match against either a media key with a multimedia descriptor or a mediator item.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.Jwpub.Entity;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    public interface IMediaSideloader
    {
        IObservable<MediaSideload> ProcessAsync(IReadOnlyList<IFile> sideloadCandidates, CancellationTokenSource cancellationTokenSource);
        
        Task<MediaSideload> ProcessAsync(MediaKey mediaKeyToMatch, Multimedia multimediaDescriptor, IFile sideloadCandidate);

        Task<MediaSideload> ProcessAsync(IMediaItem mediatorItem, IFile sideloadCandidate);

        Task<MediaSideload> FindMediatorMultimediaFileAsync(MediaKey mediaKey, IMediaItem mediatorItem);

        Task FindJwpubMultimediaDocumentFilesAsync(IEnumerable<Multimedia> notInstalledMultimediaDocuments);
    }

    /// <summary>
    /// Values are implicit, NotFoundOnDisk 0 through SuccessfullySideloaded 7, so inserting or
    /// reordering members changes any stored numbers.
    /// </summary>
    public enum MediaSideloadAttemptResult
    {
        NotFoundOnDisk,
        FileNotValid,
        FileCorrupt,
        FileFormatNotSupported,
        CorrespondingJwpubNotInstalled,
        ItemNotKnown,
        PreviousInstallationOverwritten,
        SuccessfullySideloaded
    }
}
