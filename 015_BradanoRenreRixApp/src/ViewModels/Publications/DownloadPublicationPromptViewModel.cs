/*
 * Builds the prompt shown before downloading a catalog publication: a title and size label, a
 * Download command that starts the install and finishes once it is confirmed, and a progress
 * stream for the view. Two subjects connect the command to that stream. Starting the command
 * pushes onto a one-item replay subject, which opens a progress item. A refused download pushes
 * onto a cancel subject, which emits a finished item instead. The Cancel command and the two
 * interactions are exposed for the view to bind and handle.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;

using Bradano.RenreRix.App.Interaction;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.Services.Gatekeeper;
using Bradano.RenreRix.App.Services.Library;
using Bradano.RenreRix.Core.Helpers;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.Meps.RenreRix.Catalog;
using Bradano.RenreRix.Services.Catalog;
using Bradano.RenreRix.Services.Library;

namespace Bradano.RenreRix.App.ViewModels.Publications
{
    using Strings = Bradano.RenreRix.App.Strings.AppResources;
    public sealed class DownloadPublicationPromptViewModel : IDownloadPublicationPromptViewModel
    {
        public DownloadPublicationPromptViewModel(
            ICatalogPublication pub,
            IInstallationTracker installer,
            IConditionalExecutorProvider guards)
        {
            // The localized action text holds a {title} placeholder. The issue title is preferred,
            // and the short title is used when the issue title is null.
            this.Title = Strings.action_download_publication.Replace(
                "{title}",
                pub.IssueTitle ?? pub.ShortTitle);

            uint expandedSize = pub.ExpandedSize;
            this.DownloadSize = FileSize.GetLabel(expandedSize);

            /**
             * Confirm installation by subscribing to both item and download events.
             *
             * If a download throws an exception, the stream will sit for as long as
             * it took to get an exception from the server (~2 mins).
             **/
            var downloadCanceled = new Subject<Unit>();
            // This replays its last start signal, so a subscriber that attaches to the progress
            // stream after Download runs still opens a progress item.
            var downloadStarted = new ReplaySubject<Unit>(1);
            this.Download = ReactiveCommand.CreateFromObservable(
                () =>
                {
                    // The start is signalled before the download call, so the progress item
                    // appears while the request is still pending.
                    downloadStarted.OnNext(Unit.Default);
                    // The view model itself is passed to the guard factory and to the download
                    // call. Take(1) completes the command on whichever comes first: a non-null
                    // installed card for the publication key, or a download update whose status is
                    // not Canceled. A false result is filtered out, so the command ends without a
                    // value.
                    return installer
                        .DownloadPublication(
                            pub,
                            guards.CreateDownloadSettingsOptionGuard(this).Guard,
                            this)
                        .Do(success =>
                        {
                            if (!success)
                            {
                                // User clicked cancel button, so cancel the download progress stream.
                                downloadCanceled.OnNext(Unit.Default);
                            }
                        })
                        .Where(success => success)
                        .Select(_ => CatalogEx.GetPublicationKey(pub))
                        .SelectMany(pubKey => (installer
                            .TrackInstallation(pubKey)
                                .Where(card => card != null)
                                .Select(_ => Unit.Default))
                            .Merge(installer
                                .TrackDownload(pubKey.ToString())
                                .Where(update => update.Status != InstallationStatus.Canceled)
                                .Select(_ => Unit.Default)))
                        .Take(1);
                });

            // Each start signal yields a progress item bound to the download percentages. Concat
            // then follows it with a finished item, titled from the installed card, once that card
            // appears. A cancel signal yields a finished item with no progress.
            this.PublicationDownloadProgress = Observable.Merge(
                downloadStarted
                    .SelectMany((_) => Observable
                        .Concat(
                        Observable.Return(new ProgressViewModel(
                            pub.IssueTitle ?? pub.ShortTitle,
                            installer.TrackDownload(CatalogEx.GetPublicationKey(pub).ToString()).Select(update => update.ProgressPercentage))),
                        installer.TrackInstallation(CatalogEx.GetPublicationKey(pub))
                            .Where(card => card != null)
                            .Select(card => new ProgressViewModel
                            (
                                card.IssueProperties?.Title ?? card.ShortTitle,
                                Observable.Never<double>()
                            ))
                            .Do(progress => progress.Complete = true))),
                downloadCanceled
                    .Select(_ => new ProgressViewModel(
                        pub.IssueTitle ?? pub.ShortTitle, Observable.Never<double>()))
        .Do(progress => progress.Complete = true));
        }

        /// <summary>
        /// This returns Unit and has no other effect here. Only its execution is exposed for
        /// binding.
        /// </summary>
        public ReactiveCommand<Unit, Unit> Cancel { get; } = ReactiveCommand.Create(() =>
        {
            return Unit.Default;
        });

        public Interaction<InformDialog, Unit> Inform { get; } = new Interaction<InformDialog, Unit>();

        public Interaction<PromptDialog, PromptOption> Prompt { get; } = new Interaction<PromptDialog, PromptOption>();

        public string Title { get; }

        public string DownloadSize { get; }

        public IObservable<IProgressViewModel> PublicationDownloadProgress { get; }

        public ReactiveCommand<Unit, Unit> Download { get; }
    }
}
