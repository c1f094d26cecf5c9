/*
 * Publishes each media sideload installation as a media card paired with its file.
 */
using System;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Services.Meps.JWMedia
{
    public interface IMediaSideloadNotifier
    {
        IObservable<(IMediaCard mediaCard, IFile file)> MediaSideloadInstallations { get; }
    }
}
