/*
 * Collection view for publication sections that adds a bindable Color property, with its layout
 * loaded from XAML by InitializeComponent.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Publications
{
    public partial class PubSectionIndicatorView : CollectionView
    {
        /// <summary>
        /// Defaults to new Color(), and its default one-way mode sends values from the bound source
        /// to the view but not back.
        /// </summary>
        public static readonly BindableProperty ColorProperty =
                 BindableProperty.Create(
                    propertyName: nameof(Color),
                       returnType: typeof(Color),
                       declaringType: typeof(PubSectionIndicatorView),
                       defaultValue: new Color(),
                       defaultBindingMode: BindingMode.OneWay);

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public PubSectionIndicatorView() => InitializeComponent();
    }
}
