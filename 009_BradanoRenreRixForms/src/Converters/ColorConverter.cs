/*
 * Converts a System.Drawing colour or a Xamarin.Forms colour into a Xamarin.Forms colour. Null and
 * any other type give Transparent. ConvertBack always throws.
 */
using System;
using System.Drawing;
using System.Globalization;
using WColor = Xamarin.Forms.Color;

namespace Bradano.RenreRix.Forms.Converters
{
    public class ColorConverter : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            WColor retVal;

            // A System.Drawing colour keeps its alpha here, because FromRgba carries it over
            // with the colour channels.
            if (value is Color c)
            {
                // The byte channels select the integer overload of FromRgba, which scales each
                // 0–255 value to the 0–1 range.
                retVal = WColor.FromRgba(c.R, c.G, c.B, c.A);
            }
            else if (value is WColor wc)
            {
                // A Xamarin.Forms colour passes through unchanged.
                retVal = wc;
            }
            else
            {
                retVal = WColor.Transparent;
            }

            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
