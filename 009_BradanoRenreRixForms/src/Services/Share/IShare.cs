using System;
using System.Drawing;
using System.Reactive;

namespace Bradano.RenreRix.Forms.Services.Share
{
    /// <summary>
    /// Hands a link to the system's share sheet.
    /// </summary>
    public interface IShare
    {
        IObservable<Unit> RequestShareLink(Uri link, string title, Rectangle? iPadPresentationBounds = default);
    }
}
