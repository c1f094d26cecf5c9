using Bradano.RenreRix.App.Publications;

namespace Bradano.RenreRix.App.Bible
{
    /// <summary>
    /// The Bibles to choose from, one per language; picking one makes it the current Bible.
    /// </summary>
    public interface IBibleLanguageSelectorViewModel
    {
        string Title { get; }
        IFilterableCollectionViewModel<IPublicationLanguageItemViewModel> Languages { get; }
    }
}
