using System;
using System.Drawing;

namespace Bradano.RenreRix.App.Player.Markers
{
    /// <summary>
    /// The icon and colours a marker is drawn with.
    /// </summary>
    public interface IMediaMarkerStyle
    {
        IObservable<string> IconGlyph { get; }
        Color? BackgroundColor { get; }
        Color? ForegroundColor { get; }
    }
}
