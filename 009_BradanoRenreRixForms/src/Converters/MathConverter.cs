/*
 * Adds the converter parameter to the bound value, or subtracts it, as chosen by Operator. The
 * result keeps the value's type: int, double or decimal. A null value or parameter throws
 * ArgumentNullException. A value of another numeric type, such as float, or a parameter that
 * cannot be converted throws ArgumentException. For double 10 with parameter "2.5", Add returns
 * 12.5.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Converters
{
    public class MathConverter : BindableObject, IValueConverter
    {
        /// <summary>
        /// This is a plain property and not bindable, even though the class derives from
        /// BindableObject.
        /// </summary>
        public MathOperator Operator { get; set; }

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // Unlike the comparison converter, a null value throws here instead of producing a
            // default.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter));
            }

            switch (this.Operator)
            {
                case MathOperator.Add:
                    return this.Add(value, parameter);
                case MathOperator.Subtract:
                    return this.Subtract(value, parameter);
                default:
                    // An unknown operator throws, which the binding reports as a failure.
                    throw new ArgumentException("Operator");
            }
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private object Add(object value, object parameter)
        {
            try
            {
                if (value is int intValue)
                {
                    // The parameter is converted to int with rounding to even, so value 1 plus
                    // parameter 2.5 gives 3, and plus 3.5 gives 5. A string such as "2.5" cannot
                    // be parsed as int and ends in the ArgumentException below.
                    return intValue + System.Convert.ToInt32(parameter);
                }

                if (value is double doubleValue)
                {
                    return doubleValue + System.Convert.ToDouble(parameter);
                }

                if (value is decimal decimalValue)
                {
                    // Decimal arithmetic overflow throws OverflowException, which the catch turns
                    // into the ArgumentException below.
                    return decimalValue + System.Convert.ToDecimal(parameter);
                }
            }
            catch
            {
            }

            // This is reached for unsupported value types and for any conversion or overflow
            // exception swallowed above.
            throw new ArgumentException("Both 'value' and 'parameter' must be numeric.");
        }

        /// <summary>
        /// Subtract mirrors Add: the parameter is coerced to the value's type and the result keeps
        /// that type.
        /// </summary>
        private object Subtract(object value, object parameter)
        {
            try
            {
                if (value is int intValue)
                {
                    return intValue - System.Convert.ToInt32(parameter);
                }

                if (value is double doubleValue)
                {
                    return doubleValue - System.Convert.ToDouble(parameter);
                }

                if (value is decimal decimalValue)
                {
                    return decimalValue - System.Convert.ToDecimal(parameter);
                }
            }
            catch
            {
            }

            throw new ArgumentException("Both 'value' and 'parameter' must be numeric.");
        }
    }
}
