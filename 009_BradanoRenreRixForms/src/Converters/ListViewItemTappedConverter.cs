using System;
using System.Globalization;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Converters
{
    /// <summary>
    /// Converts an ItemTappedEventArgs value to the tapped item, or null for any other value.
    /// </summary>
    public class ListViewItemTappedConverter : IValueConverter
    {
        /// <summary>
        /// Null and any event args other than ItemTappedEventArgs give null, so the receiving
        /// command must accept a null item.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ItemTappedEventArgs args)
            {
                return args.Item;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
