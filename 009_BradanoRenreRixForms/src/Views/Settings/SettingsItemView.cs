/*
 * A settings row built in code, with bindings whose source is the view itself. A consumer's
 * BindingContext is therefore free for setting Title, Detail, IsBusy and Command from outside. The
 * detail label shows only when Detail has text. The busy indicator spins and shows only while
 * IsBusy is true. A tap on the row executes Command through a bound tap recognizer.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Views.Settings
{
    /// <summary>
    /// One settings row: its title, the current value as detail, and a busy indicator; a tap runs
    /// Command.
    /// </summary>
    public class SettingsItemView : ContentView
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(SettingsItemView));
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(SettingsItemView));
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(SettingsItemView));
        /// <summary>
        /// Defaults to false, so the indicator starts hidden.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(SettingsItemView), false);

        public SettingsItemView()
        {
            var title = new Label();
            title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));
            var detail = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
            detail.SetBinding(Label.TextProperty, new Binding(nameof(Detail), source: this));
            // Null and empty Detail both give false, so a row without a detail takes no height for
            // it.
            detail.SetBinding(IsVisibleProperty, new Binding(nameof(Detail), source: this, converter: new NotEmptyConverter()));
            var busy = new ActivityIndicator { VerticalOptions = LayoutOptions.Center };
            busy.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(IsBusy), source: this));
            // Bound to visibility as well as running, so an idle indicator also takes no room.
            busy.SetBinding(IsVisibleProperty, new Binding(nameof(IsBusy), source: this));

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Children = { title, detail } }, busy }
            };

            var tap = new TapGestureRecognizer();
            // With no Command set, a tap does nothing.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(Command), source: this));
            GestureRecognizers.Add(tap);
        }

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

        private sealed class NotEmptyConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
                !string.IsNullOrEmpty(value as string);

            /// <summary>
            /// ConvertBack throws; the converter is used only for IsVisible, which flows from the
            /// view to the label.
            /// </summary>
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
                throw new System.NotSupportedException();
        }
    }
}
