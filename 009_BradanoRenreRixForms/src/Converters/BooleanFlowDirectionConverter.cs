using System;
using System.Globalization;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Converters
{
    /// <summary>
    /// Converts a boolean value to a FlowDirection: true becomes right-to-left,
    /// false or any non-boolean value becomes left-to-right.
    /// </summary>
    /// <example>
    /// <code>
    /// {Binding IsRightToLeft, Converter={StaticResource BooleanFlowDirectionConverter}}
    /// </code>
    /// </example>
    public sealed class BooleanFlowDirectionConverter : IValueConverter
    {
        /// <summary>
        /// Null and non-bool values give left-to-right, so an unset binding keeps the default
        /// direction.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool booleanValue))
                return FlowDirection.LeftToRight;
            else
                return booleanValue ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        /// <summary>
        /// This converter is one-way only, so a TwoWay binding throws when it writes back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
