/*
 * Reads typed values by key from the current application's resource dictionary, unwrapping
 * OnPlatform and OnIdiom entries. Named colours are static properties backed by Lazy fields, so
 * each lookup runs once on first access and its result is kept for the rest of the process,
 * including a default from a missing key. Some colours go through Get, which also accepts plain
 * values, and others through GetOnPlatform, which accepts only OnPlatform entries.
 */
using System.Linq;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Resources
{
    public static class ResourceService
    {
        /// <summary>
        /// Because the result is cached, reading a colour before Application.Current and its
        /// resources exist keeps transparent for that colour.
        /// </summary>
        private static readonly System.Lazy<Color> _primary = new System.Lazy<Color>(() => Get<Color>("Primary"));
        private static readonly System.Lazy<Color> _gray100 = new System.Lazy<Color>(() => Get<Color>("Gray100"));
        private static readonly System.Lazy<Color> _gray200 = new System.Lazy<Color>(() => Get<Color>("Gray200"));
        private static readonly System.Lazy<Color> _gray700 = new System.Lazy<Color>(() => Get<Color>("Gray700"));
        private static readonly System.Lazy<Color> _gray900 = new System.Lazy<Color>(() => Get<Color>("Gray900"));
        /// <summary>
        /// Unlike the gray colours, this yields default unless the entry is an
        /// OnPlatform&lt;Color&gt;, so a plain Color under this key is not used.
        /// </summary>
        private static readonly System.Lazy<Color> _backgroundEmphasized = new System.Lazy<Color>(() => GetOnPlatform<Color>("BackgroundEmphasized"));

        private static readonly System.Lazy<Color> _textDefault = new System.Lazy<Color>(() => GetOnPlatform<Color>("TextDefault"));
        private static readonly System.Lazy<Color> _textSubdued = new System.Lazy<Color>(() => GetOnPlatform<Color>("TextSubdued"));
        private static readonly System.Lazy<Color> _appBarBackground = new System.Lazy<Color>(() => GetOnPlatform<Color>("AppBarBackground"));
        private static readonly System.Lazy<Color> _primaryNavigationBackground = new System.Lazy<Color>(() => GetOnPlatform<Color>("PrimaryNavigationBackground"));
        private static readonly System.Lazy<Color> _primaryNavigationForeground = new System.Lazy<Color>(() => GetOnPlatform<Color>("PrimaryNavigationForeground"));

        public static Color Primary => _primary.Value;
        public static Color Gray100 => _gray100.Value;
        public static Color Gray200 => _gray200.Value;
        public static Color Gray700 => _gray700.Value;
        public static Color Gray900 => _gray900.Value;

        public static Color TextDefault => _textDefault.Value;
        public static Color TextSubdued => _textSubdued.Value;
        public static Color AppBarBackground => _appBarBackground.Value;
        public static Color PrimaryNavigationBackground => _primaryNavigationBackground.Value;
        public static Color PrimaryNavigationForeground => _primaryNavigationForeground.Value;
        public static Color BackgroundEmphasized => _backgroundEmphasized.Value;

        /// <summary>
        /// A missing key or missing application gives default(T), which is transparent for Color.
        /// An OnPlatform entry yields the running platform's value, through its implicit conversion.
        /// </summary>
        public static T Get<T>(string key)
        {
            var resources = Application.Current?.Resources;
            if (resources == null || !resources.ContainsKey(key))
                return default(T);

            var value = resources[key];
            // Any other type under the key makes the cast throw InvalidCastException instead of
            // returning default.
            return value is OnPlatform<T> onPlatform
                ? (T)onPlatform
                : (T)value;
        }

        public static T GetOnPlatform<T>(string key)
        {
            var resources = Application.Current?.Resources;
            // The implicit conversion from OnPlatform<T> picks the running platform's value, and
            // an entry of any other type, even a plain T, gives default(T).
            return resources != null && resources.ContainsKey(key) 
                && resources[key] is OnPlatform<T> onPlatform
                ? onPlatform
                : default(T);
        }

        public static T GetOnIdiom<T>(string key)
        {
            var resources = Application.Current?.Resources;
            // This matches GetOnPlatform, except that OnIdiom's conversion picks the value for the
            // device idiom.
            return resources != null && resources.ContainsKey(key) 
                && resources[key] is OnIdiom<T> onIdiom
                ? onIdiom
                : default(T);
        }
    }
}
