/*
 * A Grid-based drop target with a bindable Label, a Highlighted flag that restyles DropBorder, and
 * a Tapped event that re-raises taps. Both construction and changes to Highlighted go through
 * SetVisualState, which switches DropBorder between a faintly tinted primary look and a
 * transparent look with an emphasized outline.
 */
using System;
using Bradano.RenreRix.Forms.Resources;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Playlists
{
    public partial class AddToPlaylistView : Grid
    {
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(
            propertyName: nameof(Label),
            returnType: typeof(string),
            declaringType: typeof(AddToPlaylistView),
            defaultValue: default(string),
            defaultBindingMode: BindingMode.OneWay);
        
        /// <summary>
        /// Defaults to false. The change callback fires only when the value actually changes, so
        /// this default never reaches OnHighlightedChanged.
        /// </summary>
        public static readonly BindableProperty HighlightedProperty = BindableProperty.Create(
            propertyName: nameof(Highlighted),
            returnType: typeof(bool),
            declaringType: typeof(AddToPlaylistView),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: OnHighlightedChanged);

        public AddToPlaylistView()
        {
            InitializeComponent();
            
            // Needed because the default false raises no change callback, so without this call
            // DropBorder would keep the colours InitializeComponent gave it.
            SetVisualState();
        }
        
        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public bool Highlighted
        {
            get => (bool)GetValue(HighlightedProperty);
            set => SetValue(HighlightedProperty, value);
        }

        public event EventHandler Tapped;

        static void OnHighlightedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is AddToPlaylistView view))
            {
                return;
            }

            view.SetVisualState();
        }

        void SetVisualState()
        {
            if (Highlighted)
            {
                // MultiplyAlpha(0.05) keeps the primary colour but scales its alpha, so an opaque
                // primary (alpha 1.0) becomes alpha 0.05: a faint fill behind the full-strength
                // stroke.
                DropBorder.BackgroundColor = ResourceService.Primary.MultiplyAlpha(0.05);
                DropBorder.StrokeColor = ResourceService.Primary;
            }
            else
            {
                DropBorder.BackgroundColor = Color.Transparent;
                DropBorder.StrokeColor = ResourceService.BackgroundEmphasized;
            }
        }

        void OnTapped(object sender, EventArgs e)
        {
            // Passes on the original sender and args; the null-conditional call turns a tap with
            // no subscribers into a no-op.
            Tapped?.Invoke(sender, e);
        }
    }
}
