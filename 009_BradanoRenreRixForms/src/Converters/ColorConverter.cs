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

            // A System.Drawing colour loses its alpha here, because FromRgb always produces an
            // opaque colour.
            if (value is Color c)
            {
                retVal = WColor.FromRgb(c.R, c.G, c.B);
            }
            else if (value is WColor wc)
            {
                retVal = wc;
            }
            else
            {
                // Null and unsupported types become transparent instead of throwing.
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
