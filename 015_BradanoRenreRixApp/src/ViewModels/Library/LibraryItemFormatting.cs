/*
 * Turns a publish date into a relative age label by counting calendar days up to the end of a
 * reference day.
 */
using Bradano.RenreRix.App.Strings;
using System;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    internal static class LibraryItemFormatting
    {
        public static string GetAgeLabel(this DateTime publishedDate, DateTime from)
        {
            // The reference is moved to 23:59:59 so that whole days count. Example: published
            // yesterday at 22:00 and from is today at 08:00 gives 1 day 1:59:59, so Days is 1.
            var reference = from.Date + new TimeSpan(23, 59, 59);

            var days = (reference.Subtract(publishedDate)).Days;

            return days switch
            {
                0 => AppResources.label_whats_new_today,
                1 => AppResources.label_whats_new_1_day_ago,
                _ => AppResources.label_whats_new_multiple_days_ago.Replace("{count}", days.ToString())
            };
        }
    }
}
