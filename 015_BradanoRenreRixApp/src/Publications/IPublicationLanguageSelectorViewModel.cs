/*
 * Declares the language list for one publication as a filterable collection of items. Each item
 * carries the language name, the vernacular publication name, the file size, the item model and
 * the publication key. Items can be searched by a string and are disposable.
 */
using System;
using Bradano.RenreRix.App.Publications.Toc;
using Bradano.RenreRix.Core.Utilities;

namespace Bradano.RenreRix.App.Publications
{
    /// <summary>
    /// The languages a publication is available in; picking an installed one opens its contents.
    /// </summary>
    public interface IPublicationLanguageSelectorViewModel
    {
        IObservable<IPublicationTocViewModel> NavigateToPublication { get; }
        string Title { get; }
        IFilterableCollectionViewModel<IPublicationLanguageItemViewModel> Languages { get; }
    }

    public interface IPublicationLanguageItemViewModel : ISearchable<string>, IDisposable
    {
        string LanguageName { get; }
        string VernacularPublicationName { get; }
        string FileSizeLabel { get; }
        IPublicationItemViewModel Publication { get; }
        Bradano.RenreRix.Meps.JWPub.IPublicationKey PublicationKey { get; }
    }
}
