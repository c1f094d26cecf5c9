using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Publications;

namespace Bradano.RenreRix.App.Library
{
    /// <summary>
    /// Opens the list of the languages a publication is available in.
    /// </summary>
    public interface IPublicationLanguageViewModel
    {
        ReactiveCommand<Unit, IPublicationLanguageSelectorViewModel> SelectLanguage { get; }
    }
}
