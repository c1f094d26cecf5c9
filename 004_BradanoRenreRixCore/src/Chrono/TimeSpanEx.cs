using System;
using System.Globalization;

namespace Bradano.RenreRix.Core.Chrono
{
    public static class TimeSpanEx
    {
        /// <summary>
        /// A duration as clock digits, "1:02:03"; with omitZeroHours a duration under an hour
        /// reads "2:03".
        /// </summary>
        public static string ToHoursMinutesSeconds(this TimeSpan time, bool omitZeroHours = false) =>
            omitZeroHours && time.Hours == 0 && time.Days == 0
                ? time.ToString(@"m\:ss", CultureInfo.InvariantCulture)
                : $"{(int)time.TotalHours}:{time:mm\\:ss}";
    }
}
