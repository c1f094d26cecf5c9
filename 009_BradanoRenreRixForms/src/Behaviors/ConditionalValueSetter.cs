namespace Bradano.RenreRix.Forms.Behaviors
{
    using Xamarin.Forms;

    /// <summary>
    /// A setter that allows for setting a value on a bindable object's property
    /// </summary>
    public class ConditionalValueSetter : ConditionalSetter
    {
        public override void Apply(BindableObject element)
        {
            // Writes the stored value to Property each time this setter is selected.
            element.SetValue(Property, SetValue);
        }

        public object SetValue { get; set; }
    }
}
