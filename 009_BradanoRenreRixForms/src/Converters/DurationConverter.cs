/*
 * Formats a duration using ToHoursMinutesSeconds(true). The unit depends on the input type: a
 * TimeSpan is used as is, a double counts seconds and an int counts milliseconds. Null and other
 * types give null. ConvertBack returns null instead of throwing.
 */
using System;
using System.Globalization;
using Bradano.RenreRix.Core.Chrono;

namespace Bradano.RenreRix.Forms.Converters
{
    public class DurationConverter : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            TimeSpan timespan;
            if (value is TimeSpan)
            {
                timespan = (TimeSpan)value;
            }
            else if (value is double)
            {
                var pos = (double)value;
                // A double is read as seconds, so 90.0 becomes a 90-second span.
                return TimeSpan.FromSeconds(pos).ToHoursMinutesSeconds(true);
            }
            else if (value is int)
            {
                // An int is read as milliseconds, so 90000 also becomes 90 seconds. Passing 90 as
                // an int gives 0.09 seconds.
                var milliseconds = (int)value;
                return TimeSpan.FromMilliseconds(milliseconds).ToHoursMinutesSeconds(true);
            }
            else
            {
                return null;
            }
            return timespan.ToHoursMinutesSeconds(true);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
