/*
 * Returns a bool from comparing the bound value with the converter parameter, or with Comparate
 * when no parameter is given. Operator picks the comparison. Helper methods first coerce the
 * parameter to the value's type, then fall back to IComparable or Equals. A null value returns
 * false for every operator, including NullOrEmpty. Comparate is a bindable property on this
 * BindableObject, so it can be bound, while Operator is a plain property.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Converters
{
    public class ComparisonConverter : BindableObject, IValueConverter
    {
        public static readonly BindableProperty ComparateProperty =
            BindableProperty.Create(
                nameof(Comparate),
                typeof(object),
                typeof(ComparisonConverter));

        /// <summary>
        /// This is a plain CLR property, so it can be set in XAML but not bound.
        /// </summary>
        public ComparisonOperator Operator { get; set; }

        public object Comparate
        {
            get
            {
                return GetValue(ComparateProperty);
            }
            set
            {
                SetValue(ComparateProperty, value);
            }
        }

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }

            // An explicit ConverterParameter wins; Comparate is used only when the parameter is
            // null.
            if (parameter == null && this.Comparate != null)
            {
                parameter = this.Comparate;
            }

            switch (this.Operator)
            {
                case ComparisonOperator.Equal:
                    return this.IsEqual(value, parameter);
                case ComparisonOperator.NotEqual:
                    return !this.IsEqual(value, parameter);
                case ComparisonOperator.GreaterThan:
                    return this.IsGreater(value, parameter);
                case ComparisonOperator.LessThan:
                    // This is the plain negation of IsGreater, so equal values count as less. For
                    // value 5 and parameter "5", IsGreater is false, so LessThan returns true.
                    return !this.IsGreater(value, parameter);
                case ComparisonOperator.NullOrEmpty:
                    return this.IsNullOrEmpty(value);
                case ComparisonOperator.NotNullOrEmpty:
                    return !this.IsNullOrEmpty(value);
                default:
                    // An operator not covered above throws, and the binding then fails.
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

        /// <summary>
        /// The parameter is converted to the value's runtime type so string parameters from XAML
        /// can match numbers. For int 3 with "3", ToInt32 gives 3 and the result is true.
        /// Conversion errors are swallowed and the fallbacks below are tried.
        /// </summary>
        private bool IsEqual(object value, object parameter)
        {
            try
            {
                if (value is string stringValue)
                {
                    // Convert.ToString of a null parameter gives an empty string, so an empty
                    // value equals a missing parameter. The comparison is an ordinal string
                    // equality.
                    return stringValue == System.Convert.ToString(parameter);
                }

                if (value is bool booleanValue)
                {
                    // ToBoolean accepts "True" or "false" in any case. Text such as "yes" throws,
                    // and that exception is caught below.
                    return booleanValue == System.Convert.ToBoolean(parameter);
                }

                if (value is int intValue)
                {
                    return intValue == System.Convert.ToInt32(parameter);
                }

                if (value is double doubleValue)
                {
                    return doubleValue == System.Convert.ToDouble(parameter);
                }

                if (value is decimal decimalValue)
                {
                    return decimalValue == System.Convert.ToDecimal(parameter);
                }
            }
            catch
            {
            }

            // This fallback is reached by other types or after a failed conversion. For int 3 with
            // "abc", int.CompareTo receives a string and throws ArgumentException, which is not
            // caught.
            if (value is IComparable comparableValue && parameter is IComparable comparableParameter)
            {
                return comparableValue.CompareTo(comparableParameter) == 0;
            }

            // This is the last resort for values that are not both IComparable; it falls back to
            // the value's own Equals.
            return value.Equals(parameter);
        }


        private bool IsGreater(object value, object parameter)
        {
            try
            {
                if (value is int intValue)
                {
                    return intValue > System.Convert.ToInt32(parameter);
                }

                if (value is double doubleValue)
                {
                    return doubleValue > System.Convert.ToDouble(parameter);
                }

                if (value is decimal decimalValue)
                {
                    return decimalValue > System.Convert.ToDecimal(parameter);
                }
            }
            catch
            {
            }

            if (value is IComparable comparableValue && parameter is IComparable comparableParameter)
            {
                return comparableValue.CompareTo(comparableParameter) > 0;
            }

            // This is reached only when the value is not numeric and the two sides are not both
            // IComparable.
            throw new ArgumentException("Both 'value' and 'parameter' must be numeric or IComparable.");
        }

        /// <summary>
        /// Only strings can count as empty; any other non-null value gives false.
        /// </summary>
        private bool IsNullOrEmpty(object value)
        {
            if (value is string stringValue)
            {
                return string.IsNullOrEmpty(stringValue);
            }

            return false;
        }
    }
}
