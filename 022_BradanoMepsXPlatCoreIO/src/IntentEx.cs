/*
 * Collects the Uris an incoming Android intent carries, choosing where to look by its action: the
 * data Uri for view, get-content or action-less intents, the stream extra for a single send, and
 * the clip data items for a multiple send. Missing values and any other action give an empty
 * sequence rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Net;
using Uri = Android.Net.Uri;
namespace Bradano.Meps.XPlat.Core.IO
{
    public static class IntentEx
    {
        public static IEnumerable<Uri> ExtractUris(this Intent intent)
        {
            string action = intent.Action;
            if (action == Intent.ActionView || action == Intent.ActionGetContent || action == null)
            {
                Uri data = intent.Data;
                if (data == null)
                {
                    return Enumerable.Empty<Uri>();
                }
                return new Uri[] {
                    data
                };
            }
            else if (intent.Action == Intent.ActionSend)
            {
                // The "as" cast yields null when the extra is absent or is not a Uri, and that
                // case returns an empty sequence.
                Uri uri = intent.GetParcelableExtra(Intent.ExtraStream) as Uri;
                if (uri == null)
                {
                    return Enumerable.Empty<Uri>();
                }
                return new Uri[] {
                    uri
                };
            }
            else if (intent.Action == Intent.ActionSendMultiple)
            {
                ClipData clipData = intent.ClipData;
                if (clipData == null)
                {
                    return Enumerable.Empty<Uri>();
                }
                int itemCount = clipData.ItemCount;
                // The capacity is the full item count even though text-only items are skipped, so
                // the list may end up shorter.
                var list = new List<Uri>(itemCount);
                for (int i = 0; i < itemCount; i++)
                {
                    // Items holding only text carry no Uri and are left out.
                    if (clipData.GetItemAt(i).Uri != null)
                        list.Add(clipData.GetItemAt(i).Uri);
                }
                return list;
            }
            return Enumerable.Empty<Uri>();
        }
    }
}
