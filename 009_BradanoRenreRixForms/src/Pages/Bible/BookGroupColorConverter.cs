/*
 * Maps a BibleBookGroup to a color by looking up a resource keyed by the enum member's name; it
 * supports one-way conversion only.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;

using System.Globalization;

using Xamarin.Forms;
using ReactiveUI;
using Splat;
using Bradano.Meps.MepsUnit.Entity;

using Bradano.RenreRix.Forms.Resources;

namespace Bradano.RenreRix.Forms.Pages.Bible
{
    /// <summary>
    /// Returns the resource value of a Color based on the given BibleBookGroup-typed value.
    /// </summary>
    public sealed class BookGroupColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            BibleBookGroup bibleBookGroup;

            if (value is BibleBookGroup)
            {
                bibleBookGroup = (BibleBookGroup)value;
            }
            else
            {
                // Any value that is not a BibleBookGroup, including null, yields Color.Default.
                return Color.Default;
            }

            Color returnValue = ResourceService.Get<Color>(bibleBookGroup.ToString());

            // A result equal to Color.Default is treated as missing, so a group with no matching
            // color falls back to the primary color.
            if (returnValue == Color.Default)
            {
                returnValue = ResourceService.Primary;
            }

            return returnValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding this converter two-way throws when the target value flows back.
            throw new NotSupportedException();
        }
    }
}
