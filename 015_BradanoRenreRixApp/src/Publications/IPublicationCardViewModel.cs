using System;
using System.ComponentModel;

namespace Bradano.RenreRix.App.Publications
{
    /// <summary>
    /// A publication shown as a card with its tile image and age.
    /// </summary>
    public interface IPublicationCardViewModel : INotifyPropertyChanged, IDisposable
    {
        string Image { get; }
        string ContextTitle { get; }
        string AgeLabel { get; }
        IPublicationItemViewModel Publication { get; }
    }
}
