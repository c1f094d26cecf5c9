using System;
using System.Diagnostics.CodeAnalysis;

using CommonServiceLocator;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Bradano.Meps.XPlat.IO;

namespace Bradano.RenreRix.Forms.Markup
{
    /// <summary>
    /// Use this markup extension to mark content from the bundle resource.
    /// </summary>
    [ContentProperty(nameof(Path))]
    public class BundlePathExtension : IMarkupExtension
    {
        /// <summary>
        /// The path of the content, relative to the app bundle.
        /// </summary>
        public string Path
        {
            get;
            set;
        }

        public static string ToPlatformPath(string path)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return $"file:///android_asset/{path}";
                case Device.iOS:
                    // Resolves IFileStorage from the service locator on each call, so it must be
                    // registered before any iOS bundle path is built.
                    return $"{ServiceLocator.Current.GetInstance<IFileStorage>().AppPackage.Path}/{path}";
                default:
                    return path;
            }
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            string path = Path;

            // An unset Path gives an empty string instead of a platform-prefixed path with nothing
            // after it.
            if (path is null)
            {
                return string.Empty;
            }

            return ToPlatformPath(path);
        }
    }
}
