/*
 * Round drops sub-millisecond ticks by integer division, so 15,009 ticks become 1 ms.
 * ToTimecodeString leaves out hours when the Hours component is zero, so 4 min 7 s gives "04:07".
 */
using System;

namespace Bradano.Meps.XPlat.Media.Extensions
{
    internal static class TimeSpanEx
    {
        public static TimeSpan Round(this TimeSpan timeSpan)
        {
            return TimeSpan.FromMilliseconds(timeSpan.Ticks / TimeSpan.TicksPerMillisecond);
        }

        public static string ToTimecodeString(this TimeSpan timeSpan)
        {
            return timeSpan.Hours == 0
                ? timeSpan.ToString("mm\\:ss")
                : timeSpan.ToString("hh\\:mm\\:ss");
        }
    }
}
