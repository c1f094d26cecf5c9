/*
 * Converts the current row of an Android download-manager query cursor into a DownloadProgress. It
 * reads the status, byte counts, source and local URIs and description by column name. The cursor
 * must already sit on a row, and it is read but not moved.
 */
using System;
using System.Net.Http.Headers;
using Android.App;
using Android.Database;

#nullable enable

namespace Bradano.Meps.XPlat.Http
{
    internal static class PlatformEx
    {
        public static DownloadProgress ToDownloadProgress(this ICursor cursor)
        {
            var downloadStatus = (DownloadStatus)cursor.GetInt(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnStatus));
            // Only success and failure are told apart, and every other status maps to Downloading.
            // As a result, Queued and Canceled are never produced here.
            var state = downloadStatus switch
            {
                DownloadStatus.Successful => DownloadState.Completed,
                DownloadStatus.Failed => DownloadState.ErrorEncountered,
                _ => DownloadState.Downloading
            };

            var totalSize = cursor.GetLong(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnTotalSizeBytes));
            var bytesSoFar = cursor.GetLong(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnBytesDownloadedSoFar));
            // The ratio is 0 until bytes arrive, and while the total is unknown (-1); for example
            // 512 of 2048 bytes gives 0.25.
            var relativeProgress = bytesSoFar > 0 && totalSize > 0 ? (double)bytesSoFar / totalSize : 0;

            var uri = new Uri(cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnUri)));
            // The local URI column can be null, so it is checked before building a Uri. The source
            // URI column is parsed without such a check.
            var localUri = cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnLocalUri));
            return new DownloadProgress(
                state,
                uri,
                localUri != null ? new Uri(localUri) : null,
                relativeProgress,
                cursor.GetString(cursor.GetColumnIndex(Android.App.DownloadManager.ColumnDescription)));
        }
    }
}
