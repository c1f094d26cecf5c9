/*
 * Receives Android's download-complete broadcast and republishes the finished download's id
 * through one static observable. Any code can then learn of completions by subscribing, without
 * registering its own receiver.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.App;
using Android.Content;

namespace Bradano.Meps.XPlat.Http
{
    [BroadcastReceiver(
        Exported = true,
        Enabled = true,
        Name = "bradano.meps.xplat.http.CompletedDownloadsListener")]
    [IntentFilter(new[] { Android.App.DownloadManager.ActionDownloadComplete })]
    internal class CompletedDownloadsListener : BroadcastReceiver
    {
        private static readonly Subject<long> CompletedDownloadsSubject = new Subject<long>();

        public static IObservable<long> CompletedDownloads => CompletedDownloadsSubject.AsObservable();

        // A missing intent or id extra pushes -1, so subscribers must treat -1 as an unknown
        // download.
        public override void OnReceive(
            Context? context,
            Intent? intent) =>
            CompletedDownloadsSubject.OnNext(
                intent?.GetLongExtra(Android.App.DownloadManager.ExtraDownloadId, -1) ?? -1);
    }
}
