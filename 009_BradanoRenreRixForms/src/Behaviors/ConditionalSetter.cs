namespace Bradano.RenreRix.Forms.Behaviors
{
    using Xamarin.Forms;

    /// <summary>
    /// An abstract setter that allows for setting on bindable objects
    /// </summary>
    public abstract class ConditionalSetter
    {
        public abstract void Apply(BindableObject element);

        public BindableProperty Property { get; set; }

        public IValueConverter Converter { get; set; }

        public object ConverterParameter { get; set; }

        /// <summary>
        /// Defaults to true, so a setter left without ExpectedValue matches a boolean true.
        /// </summary>
        public object ExpectedValue { get; set; } = true;

        /// <summary>
        /// Determine if this valid depending on a current value
        /// </summary>
        /// <param name="currentValue">Some current property value being set in a conditional behavior.</param>
        /// <returns>true if current value is valid</returns>
        public virtual bool IsValid(object currentValue)
        {
            var converter = Converter;
            var valueToTest = currentValue;

            if (converter != null)
            {
                // Convert receives null for both target type and culture.
                valueToTest = converter.Convert(currentValue, null, ConverterParameter, null);
            }

            // Compared with ExpectedValue's Equals, so types must agree. A boxed int 1 does not
            // equal the string "1".
            return ExpectedValue.Equals(valueToTest);
        }
    }
}
