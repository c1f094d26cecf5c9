/*
 * Looks up the remote media files for a publication's multimedia items and caches them per
 * instance, keyed by multimedia ID. Every lookup goes through ResolveMedia, which returns a cached
 * list or runs a fetch and stores its result. Interactive queries use the caller's interactions
 * and guard, while silent queries answer their own notices and ask the provider for a guard.
 */
namespace Bradano.RenreRix.App.ViewModels.Library;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.PubMedia;
using Bradano.RenreRix.Meps.JWMedia;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Services.Meps.JWMedia;

using Multimedia = Bradano.Meps.Jwpub.Entity.Multimedia;

public sealed class IndividualMultimediaOperations
    : IRemoteMediaOperations
{
    private readonly IConditionalExecutorProvider _guards;
    private readonly IPublication _publication;
    private readonly IPubMediaLibraryQueries _pubMedia;

    /// <summary>
    /// Shared across calls; ResolveMedia may store null here after an offline fetch but never
    /// serves it.
    /// </summary>
    private readonly ConcurrentDictionary<int, IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>>
        _remoteMedia = new();

    public IndividualMultimediaOperations(
        IPublication publication,
        IPubMediaLibraryQueries pubMedia,
        IConditionalExecutorProvider guards)
    {
        _guards = guards;
        _publication = publication;
        _pubMedia = pubMedia;
    }

    public IObservable<IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>?> GetAllMedia(
        IDialogInteractionViewModel interactions,
        global::Bradano.RenreRix.Services.Gatekeeper.IConditionalExecutor guard)
    {
        // One flag for the whole call: once set, it stays set, so later items are neither fetched
        // nor collected.
        var noInternet = false;

        // Concat runs the items' fetches one at a time, and TakeWhile ends at the first result
        // that arrives after the flag is set, dropping that null. For example, if the second of
        // three items goes offline, only the first item's files are returned and the third is
        // never queried.
        return Observable.FromAsync(() => guard
            .GetResultOrDefaultAsync(() => _publication
                .GetDocumentMultimedia(null, global::Bradano.Meps.Jwpub.Entity.MajorMediaType.Video)
                .Select(docMultimedia => docMultimedia.Multimedia)
                .Select(multimedia => ResolveMedia(multimedia, async () =>
                {
                    // The handler sets no output, so ReactiveUI still passes the notice on to
                    // handlers registered earlier. Disposing it after the query stops the
                    // watching.
                    using var noInternetSubscription = interactions.Inform
                        .RegisterHandler(context =>
                        {
                            if (context.Input == InformDialog.NoInternet)
                            {
                                noInternet = true;
                            }
                        });

                    var results = await _pubMedia.Query(multimedia, interactions, guard);

                    // A no-internet notice during the query makes this return null, so the offline
                    // result is never cached.
                    return noInternet ? null! : results;
                }))
                .Concat()
                .TakeWhile(_ => !noInternet)
                .ToList()
                .Select(media => media.SelectMany(videoMedia => videoMedia))
                .ToTask()));
    }

    /// <summary>
    /// Queries silently and yields the first file's duration, or null when there are no files or
    /// the query went offline.
    /// </summary>
    public IObservable<double?> GetDuration(Multimedia multimedia)
        => ResolveMedia(multimedia, () => QueryMediaSilently(multimedia))
            .Select(files => files?.FirstOrDefault()?.Duration);

    public IObservable<IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>> GetRemoteMedia(
        Multimedia multimedia,
        IDialogInteractionViewModel interactions,
        global::Bradano.RenreRix.Services.Gatekeeper.IConditionalExecutor guard)
        => ResolveMedia(multimedia, async () =>
        {
            // Unlike GetAllMedia, this flag covers only this one fetch.
            var noInternet = false;
            using var noInternetSubscription = interactions.Inform
                .RegisterHandler(context =>
                {
                    if (context.Input == InformDialog.NoInternet)
                    {
                        noInternet = true;
                    }
                });

            var results = await guard
                .GetResultOrDefaultAsync(() => _pubMedia.Query(multimedia, interactions, guard));

            return noInternet ? null! : results;
        });

    /// <summary>
    /// False when the card's key matches no multimedia. Empty or offline results also read as up to
    /// date.
    /// </summary>
    public IObservable<bool> IsOutOfDate(IMediaCard mediaCard)
    {
        var multimedia = _publication.FindMultimedia(mediaCard.MediaKey);
        if (multimedia == null)
        {
            return Observable.Return(false);
        }

        return ResolveMedia(multimedia, () => QueryMediaSilently(mediaCard))
            .Select(files => files is not null && files.Any() && mediaCard.IsOutOfDate(files));
    }

    /// <summary>
    /// Returns a completed null task for an unknown key, so no query runs.
    /// </summary>
    private Task<IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>?> QueryMediaSilently(IMediaCard mediaCard)
    {
        var multimedia = _publication.FindMultimedia(mediaCard.MediaKey);
        if (multimedia == null)
        {
            return Task.FromResult(null as IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>);
        }

        return QueryMediaSilently(multimedia);
    }

    private async Task<IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>?> QueryMediaSilently(Multimedia multimedia)
    {
        // These interactions answer every inform notice themselves, so the user sees no dialog.
        var interactions = new NoInternetInterceptingInteractions();

        var guard = _guards.CreatePassiveOfflineModeGuard();
        var results = await guard
            .GetResultOrDefaultAsync(() => _pubMedia.Query(multimedia, interactions, guard));

        // Null marks an offline result, which the cache stores but never reuses.
        return interactions.NoInternetReceived ? null : results;
    }

    /// <summary>
    /// A hit needs a non-null entry. On a miss, the fetch runs on each subscription and overwrites
    /// the entry, null included, so offline results are retried.
    /// </summary>
    private IObservable<IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>> ResolveMedia(
        Multimedia multimedia,
        Func<Task<IEnumerable<global::Bradano.Meps.PubMedia.Metadata.IMediaFile>?>> fetch)
        => _remoteMedia.TryGetValue(multimedia.MultimediaId, out var media) && media is not null
            ? Observable.Return(media)
            : Observable.FromAsync(fetch)
                .Do(results => _remoteMedia[multimedia.MultimediaId] = results!)!;

    private sealed class NoInternetInterceptingInteractions
        : IDialogInteractionViewModel
    {
        public Interaction<InformDialog, Unit> Inform { get; } = new();

        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new();

        public NoInternetInterceptingInteractions()
        {
            Inform.RegisterHandler(context =>
            {
                if (context.Input == InformDialog.NoInternet)
                {
                    NoInternetReceived = true;
                }

                // Setting the output handles every notice kind, not only no-internet ones, so none
                // reaches the user.
                context.SetOutput(Unit.Default);
            });
        }

        public bool NoInternetReceived { get; private set; }
    }
}
