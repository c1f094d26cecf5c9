/*
 * Resolves image or resource paths for binding. Absolute URIs and rooted file paths come back
 * unchanged. Any other string is passed through ToPlatformPath with a flag taken from the
 * parameter. Non-string values give null.
 */
using System;
using System.Globalization;
using System.IO;
using Bradano.RenreRix.Forms.Markup;

namespace Bradano.RenreRix.Forms.Converters
{
    public sealed class ResourcePathConverter : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var rawPath = value as string;
            if (rawPath == null)
                return null;

            // Only strings that are neither an absolute URI nor a rooted path, such as
            // "icons/a.png", get the platform conversion.
            if (!Uri.IsWellFormedUriString(rawPath, UriKind.Absolute) && !Path.IsPathRooted(rawPath))
            {
                var relativePath = rawPath;

                // Only a boxed bool counts; a string parameter such as "True" from XAML gives
                // false.
                var rawUseRelativePath = parameter is bool ? (bool)parameter : false;
                return relativePath.ToPlatformPath(rawUseRelativePath);
            }
            else
            {
                return rawPath;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
