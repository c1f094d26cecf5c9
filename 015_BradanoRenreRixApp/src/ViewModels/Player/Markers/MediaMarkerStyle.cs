/*
 * Converts a marker style's icon name and CSS color strings into values a view can bind to. All
 * conversion happens once in the constructor, and the results are exposed as read-only properties.
 */
#nullable enable

using System;
using System.Drawing;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.App.DesignSystem;
using Bradano.Meps.Jwpub.Entity;
using Bradano.RenreRix.App.Player;
using Bradano.RenreRix.App.Player.Markers;

namespace Bradano.RenreRix.App.ViewModels.Player.Markers
{
    public sealed class MediaMarkerStyle : ReactiveObject, IMediaMarkerStyle
    {
        public MediaMarkerStyle(MarkerStyle style)
        {
            IconGlyph = JwIcons.FindGlyphUnicodeValue(style.Icon);
            BackgroundColor = CssColors.ParseColor(style.BackgroundColor);
            ForegroundColor = CssColors.ParseColor(style.Color);
        }

        /// <summary>
        /// Held as an observable rather than a string, so a view gets the glyph by subscribing.
        /// </summary>
        public IObservable<string> IconGlyph { get; }

        public Color? BackgroundColor { get; }

        public Color? ForegroundColor { get; }
    }
}
