namespace Bradano.RenreRix.App.Library
{
    /// <summary>
    /// A titled, filterable list of languages to pick from.
    /// </summary>
    public interface ILanguageSelectorViewModel
    {
        string Title { get; }
        IFilterableCollectionViewModel<ILanguageViewModel> Languages { get; }
    }
}
