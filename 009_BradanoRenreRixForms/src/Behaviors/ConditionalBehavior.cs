/*
 * Chooses which setters in a list to apply to an element for a given value, using each setter's
 * IsValid test and the SetterSelectionMode. A subclass supplies the value and the element by
 * calling ApplyValidSetters. DefaultSetter is used only when no setter in the list matches.
 */
namespace Bradano.RenreRix.Forms.Behaviors
{
    using System.Collections.Generic;
    using System.Linq;
    using Xamarin.Forms;

    /// <summary>
    /// An abstract behavior that allows setting properties based on one or more conditions
    /// </summary>
    public abstract class ConditionalBehavior<TElement> : Behavior<TElement>
        where TElement : BindableObject
    {
        public IList<ConditionalSetter> Setters { get; } = new List<ConditionalSetter>();
        public ConditionalSetter DefaultSetter { get; set; }
        public SetterSelectionMode SetterSelectionMode { get; set; }

        /// <summary>
        /// Apply the setters based on a value
        /// </summary>
        /// <param name="currentValue">Value that's used to determine which properties to set.</param>
        /// <param name="element">Element being affected.</param>
        protected void ApplyValidSetters(object currentValue, BindableObject element)
        {
            var setters = Setters;
            var defaultSetter = DefaultSetter;

            switch (SetterSelectionMode)
            {
                case SetterSelectionMode.AllMatching:
                    // The query is lazy, so Any and the foreach each run IsValid again, and a
                    // setter's test can run twice per call. Matching setters apply in list order,
                    // so when two matches target one property the later one wins.
                    var matching = setters.Where(setter => setter.IsValid(currentValue));
                    if (!matching.Any() && defaultSetter != null)
                    {
                        defaultSetter.Apply(element);
                    }

                    foreach (var setter in matching)
                    {
                        setter.Apply(element);
                    }

                    break;

                case SetterSelectionMode.FirstMatching:
                {
                    var firstSetter = setters.FirstOrDefault(setter => setter.IsValid(currentValue)) ?? defaultSetter;
                    firstSetter?.Apply(element);
                    break;
                }

                case SetterSelectionMode.LastMatching:
                {
                    // Setters is typed as IList, so this is the LINQ Reverse, which yields the
                    // items backwards without reordering the list itself.
                    var lastSetter = setters.Reverse().FirstOrDefault(setter => setter.IsValid(currentValue)) ?? defaultSetter;
                    lastSetter?.Apply(element);
                    break;
                }
                default:

                    // An undefined mode applies nothing, not even the default setter.
                    return;
            }
        }
    }
}
