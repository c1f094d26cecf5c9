/*
 * An Image that works as a checkbox, fixed at 24 by 24 and centred vertically. Its Selected
 * bindable property picks between two checkbox pictures. Two data triggers watch the binding path
 * named after Selected. One sets the Source to the unselected picture on false and the other to
 * the selected picture on true.
 */
using Bradano.RenreRix.Forms.Markup;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Controls
{
    public class CheckboxView : Image
    {
        /// <summary>
        /// Each instance loads both picture sources once, as field initialisers that run before the
        /// constructor body, so the trigger setters can reuse them. The file names pass through
        /// ToPlatformPath first.
        /// </summary>
        private readonly ImageSource _unselectedImageSource = ImageSource.FromFile("checkbox.png".ToPlatformPath());
        private readonly ImageSource _selectedImageSource = ImageSource.FromFile("checkbox_selected.png".ToPlatformPath());

        /// <summary>
        /// The default is false and the binding mode is OneWay, so tapping does not change
        /// Selected; the owner must set or bind it.
        /// </summary>
        public static readonly BindableProperty SelectedProperty =
            BindableProperty.Create(
                propertyName: "Selected",
                returnType: typeof(bool),
                declaringType: typeof(CheckboxView),
                defaultValue: default(bool),
                defaultBindingMode: BindingMode.OneWay);

        public CheckboxView()
        {
            VerticalOptions = LayoutOptions.Center;
            WidthRequest = 24;
            HeightRequest = 24;

            // The trigger matches when the Selected path equals false.
            var dataTriggerUnselected = new DataTrigger(typeof(CheckboxView))
            {
                Binding = new Binding(SelectedProperty.PropertyName, BindingMode.Default),
                Value = false,
            };
            dataTriggerUnselected.Setters.Add(new Setter()
            {
                Property = Image.SourceProperty,
                Value = _unselectedImageSource,
            });

            var dataTriggerSelected = new DataTrigger(typeof(CheckboxView))
            {
                Binding = new Binding(SelectedProperty.PropertyName, BindingMode.Default),
                Value = true,
            };
            dataTriggerSelected.Setters.Add(new Setter()
            {
                Property = Image.SourceProperty,
                Value = _selectedImageSource,
            });

            // Because Selected is a bool, only one of the two triggers can match at any moment.
            Triggers.Add(dataTriggerUnselected);
            Triggers.Add(dataTriggerSelected);
        }

        public bool Selected
        {
            get { return (bool)GetValue(SelectedProperty); }
            set { SetValue(SelectedProperty, value); }
        }
    }
}
