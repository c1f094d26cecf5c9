/*
 * Turns a DateTime, DateTimeOffset or TimeSpan into a localised string describing how long ago
 * something happened. Any other input returns null. Dates are first subtracted from the current
 * local time to get a span. GetAgeString then picks a tier by days, hours and minutes. Spans of 30
 * days or more become a short date instead of a count.
 */
using System;
using System.Globalization;
using Bradano.RenreRix.App.Strings;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Converters
{
    public class AgeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime)
            {
                var dateTime = (DateTime)value;
                // DateTime.Now minus the value gives the age, so a later value yields a negative
                // span.
                return GetAgeString(DateTime.Now - dateTime);
            }
            else if (value is DateTimeOffset)
            {
                var dateTime = (DateTimeOffset)value;
                return GetAgeString(DateTimeOffset.Now - dateTime);
            }
            else if (value is TimeSpan)
            {
                var age = (TimeSpan)value;
                return GetAgeString(age);
            }
            // A null input or an unsupported type gives null, which leaves the target without
            // text.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        string GetAgeString(TimeSpan timeSpan)
        {
            // Each tier reads only its own component. For 2 days and 5 hours, Days is 2, so the
            // hours are ignored.
            if (timeSpan.Days == 0)
            {
                if (timeSpan.Hours == 0)
                {
                    // Minutes of 0 or 1 both give the one-minute text, so anything under two
                    // minutes reads as one minute.
                    if (timeSpan.Minutes <= 1)
                    {
                        return AppResources.label_whats_new_1_minute_ago;
                    }
                    else
                    {
                        // The resource text holds a {count} placeholder that is swapped for the
                        // number. For 0 days, 0 hours and 7 minutes, count becomes "7".
                        return AppResources.label_whats_new_multiple_minutes_ago.Replace(
                                                                        "{count}",
                                                                        timeSpan.Minutes.ToString());
                    }
                }
                else
                {
                    // Hours is checked only when Days is 0. For example, 1 hour 50 minutes still
                    // shows the one-hour text.
                    if (timeSpan.Hours == 1)
                    {
                        return AppResources.label_whats_new_1_hour_ago;
                    }
                    else
                    {
                        return AppResources.label_whats_new_multiple_hours_ago.Replace(
                                                                        "{count}",
                                                                        timeSpan.Hours.ToString());
                    }
                }
            }
            else
            {
                if (timeSpan.Days == 1)
                {
                    return AppResources.label_whats_new_1_day_ago;
                }
                else
                {
                    // For 2 to 29 days the count is filled in; for 30 or more the code falls
                    // through to a date.
                    if (timeSpan.Days < 30)
                    {
                        return AppResources.label_whats_new_multiple_days_ago.Replace(
                                                                        "{count}",
                                                                        timeSpan.Days.ToString());
                    }
                    else
                    {
                        // The date is rebuilt from the current local time minus the span, so a
                        // DateTimeOffset input is shown in local time here.
                        var roughDate = DateTime.Now;
                        var date = roughDate - timeSpan;
                        if (date.Year == roughDate.Year)
                        {
                            // For a date in the current year, only month and day are shown.
                            // Replacing MMMM with MMM shortens the month name, so an en-US "MMMM
                            // d" becomes "MMM d".
                            return date.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"));
                        }
                        else
                        {
                            // For other years, the long pattern is used with the month shortened
                            // and the weekday removed. The three Replace calls cover the weekday
                            // with a comma and space, with a comma only, or alone. For en-US,
                            // "dddd, MMMM d, yyyy" becomes "MMM d, yyyy".
                            return date.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.LongDatePattern.Replace("MMMM", "MMM").Replace("dddd, ", string.Empty).Replace("dddd,", string.Empty).Replace("dddd", string.Empty));
                        }
                    }
                }
            }
        }
    }
}
