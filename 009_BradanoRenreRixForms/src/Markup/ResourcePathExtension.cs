using System;
using System.Diagnostics.CodeAnalysis;

using Splat;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.Markup
{
    /// <summary>
    /// Use this markup extension to mark content from the UI library (Android/iOS) resource.
    /// </summary>
    [ContentProperty(nameof(Path))]
    public class ResourcePathExtension : IMarkupExtension
    {
        /// <summary>
        /// The path of the resource, relative to the assets folder.
        /// </summary>
        public string Path
        {
            get;
            set;
        }

        /// <summary>
        /// This should only be set to true if the resource being referred by this path is from the UI library.
        /// </summary>
        public bool FromLibrary
        {
            get;
            set;
        }

        /// <summary>
        /// Only UWP rewrites the path: app assets sit under "Assets/", and library assets under the
        /// UI library's own Assets folder. Other platforms get the path unchanged, and fromLibrary
        /// is ignored there.
        /// </summary>
        public static string ToPlatformPath(string path, bool fromLibrary = false)
        {
            switch(Device.RuntimePlatform)
            {
                case Device.UWP:
                    if(!fromLibrary)
                    {
                        return $"Assets/{path}";
                    }

                    return $"RenreRix.Ui.Uwp/Assets/{path}";
                default:
                    return path;
            }
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            string path = Path;

            // An unset Path gives an empty string, so UWP does not produce a bare "Assets/"
            // prefix.
            if (path is null)
            {
                return string.Empty;
            }

            return ToPlatformPath(path, FromLibrary);
        }
    }
}
