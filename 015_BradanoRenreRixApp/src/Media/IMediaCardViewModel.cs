using System;

namespace Bradano.RenreRix.App.Media
{
    /// <summary>
    /// A video shown as a card with its image, age and length.
    /// </summary>
    public interface IMediaCardViewModel
    {
        string Image { get; }
        string AgeLabel { get; }
        TimeSpan Duration { get; }
        IMediaItemViewModel MediaItem { get; }
    }
}
