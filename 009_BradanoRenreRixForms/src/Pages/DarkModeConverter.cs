/*
 * Maps a boolean binding value to one of two settable colors: true gives DarkModeColor, while
 * false, null or any non-bool gives LightModeColor. Converting back is not supported.
 */
namespace Bradano.RenreRix.Forms.Pages {
    using Xamarin.Forms;

    public sealed class DarkModeConverter : IValueConverter {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is bool isDarkMode && isDarkMode ? DarkModeColor : LightModeColor;
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new System.NotImplementedException();
        /// <summary>
        /// Both colors default to Transparent until set.
        /// </summary>
        public Color DarkModeColor { get; set; } = Color.Transparent;
        public Color LightModeColor { get; set; } = Color.Transparent;
    }
}
