namespace Bradano.RenreRix.Forms.Behaviors
{
    using Xamarin.Forms;

    /// <summary>
    /// A setter that allows for binding
    /// </summary>
    public class ConditionalBindingSetter : ConditionalSetter
    {
        public override void Apply(BindableObject element)
        {
            // Attaches Binding to Property each time this setter is selected.
            element.SetBinding(Property, Binding);
        }

        public BindingBase Binding { get; set; }
    }
}
