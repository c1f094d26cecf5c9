/*
 * Lets non-empty strings pass through unchanged. Null, an empty string and any non-string value
 * are all replaced. The replacement is the parameter when that is a string, otherwise a single
 * space.
 */
using System;
using System.Globalization;

namespace Bradano.RenreRix.Forms.Converters
{
    /// <summary>
    /// Support for showing UI even if the text entry form is initially blank.
    /// </summary>
    public sealed class EmptyStringConverter : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast makes any non-string value, such as an int, null, so it takes the
            // replacement path too.
            var text = value as string;
            if (!string.IsNullOrEmpty(text))
            {
                return value;
            }

            var replacementText = parameter as string;

            // A parameter that is not a string also gives the single-space fallback.
            if (replacementText == null)
                return " ";
            else
                return replacementText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
