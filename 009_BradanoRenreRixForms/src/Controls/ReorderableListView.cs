/*
 * A ListView with a bindable CanReorderItems flag that defaults to true. The class itself only
 * stores the flag, so whatever turns reordering on or off must read it. The parameterless
 * constructor uses the RetainElement caching strategy. The other constructor passes the caller's
 * strategy through.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Controls
{
    /// <summary>
    /// A ListView subclass with an added bindable property to enable or disable reordering.
    /// </summary>
    public class ReorderableListView : ListView
    {
        public static readonly BindableProperty CanReorderItemsProperty = BindableProperty.Create(
                                                                propertyName: nameof(CanReorderItems),
                                                                returnType: typeof(bool),
                                                                declaringType: typeof(ReorderableListView),
                                                                defaultValue: true,
                                                                defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// RetainElement is chosen explicitly here, so rows made from XAML or default construction
        /// use it.
        /// </summary>
        public ReorderableListView() : base(ListViewCachingStrategy.RetainElement)
        {
        }

        public ReorderableListView(ListViewCachingStrategy strategy) : base(strategy)
        {
        }

        public bool CanReorderItems
        {
            get
            {
                return (bool)GetValue(CanReorderItemsProperty);
            }
            set
            {
                SetValue(CanReorderItemsProperty, value);
            }
        }
    }
}
