/*
 * A horizontal bar with a translucent dark background and two centred image buttons, accept and
 * cancel. Each button's Command is bound to the AcceptCommand or CancelCommand property of this
 * view. Each button's BindingContext is the view itself, so those paths resolve against the view's
 * own bindable properties rather than the page's view model. A page binds the two commands on the
 * view, and the buttons follow. Both commands default to null.
 */
using Bradano.RenreRix.Forms.Markup;
using System.Windows.Input;
using Xamarin.Forms;

using Color = Xamarin.Forms.Color;
using ImageButton = Xamarin.Forms.ImageButton;
using StackLayout = Xamarin.Forms.StackLayout;

namespace Bradano.RenreRix.Forms.Controls
{
    public class ContextActionView : StackLayout
    {
        /// <summary>
        /// An eight-digit hex string; Color.FromHex reads the first pair as alpha, which makes the
        /// bar partly see-through.
        /// </summary>
        private const string BarBackgroundColor = "#C04F4F4F";
        public static readonly BindableProperty AcceptCommandProperty = BindableProperty.Create(
                                                                    nameof(AcceptCommand),
                                                                    typeof(ICommand),
                                                                    typeof(ContextActionView),
                                                                    null,
                                                                    BindingMode.OneWay);

        public static readonly BindableProperty CancelCommandProperty = BindableProperty.Create(
                                                                    nameof(CancelCommand),
                                                                    typeof(ICommand),
                                                                    typeof(ContextActionView),
                                                                    null,
                                                                    BindingMode.OneWay);

        public ContextActionView()
        {
            // The background colour and horizontal orientation apply to the outer stack, which
            // holds only the inner action stack.
            BackgroundColor = Color.FromHex(BarBackgroundColor);
            Orientation = StackOrientation.Horizontal;

            // CenterAndExpand takes up the spare width and centres the two buttons in it.
            var actionStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            var acceptButton = new ImageButton
            {
                Source = "context_done.png".ToPlatformPath(),
                BackgroundColor = Color.Transparent,
                Padding = Device.RuntimePlatform != Device.UWP ? new Thickness(10, 15) : 0,
                BindingContext = this
            };
            // The binding path is the property name of AcceptCommandProperty, so if that property
            // is renamed the path follows it.
            acceptButton.SetBinding(Button.CommandProperty, new Binding(AcceptCommandProperty.PropertyName));
            actionStack.Children.Add(acceptButton);

            var cancelButton = new ImageButton
            {
                Source = "context_close.png".ToPlatformPath(),
                BackgroundColor = Color.Transparent,
                Padding = Device.RuntimePlatform != Device.UWP ? new Thickness(10, 15) : 0,
                BindingContext = this
            };
            // This mirrors the accept button and binds to CancelCommand on the view.
            cancelButton.SetBinding(Button.CommandProperty, new Binding(CancelCommandProperty.PropertyName));
            actionStack.Children.Add(cancelButton);

            Children.Add(actionStack);
        }

        /// <summary>
        /// Setting this property pushes the command through the OneWay binding into the accept
        /// button.
        /// </summary>
        public ICommand AcceptCommand
        {
            get { return (ICommand)GetValue(AcceptCommandProperty); }
            set { SetValue(AcceptCommandProperty, value); }
        }

        public ICommand CancelCommand
        {
            get { return (ICommand)GetValue(CancelCommandProperty); }
            set { SetValue(CancelCommandProperty, value); }
        }
    }
}
