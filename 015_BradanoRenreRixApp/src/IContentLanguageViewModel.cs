using System.ComponentModel;
using System.Reactive;
using ReactiveUI;
using Bradano.RenreRix.App.Library;

namespace Bradano.RenreRix.App
{
    /// <summary>
    /// The language a screen's content is shown in, and the command that opens the list to change
    /// it.
    /// </summary>
    public interface IContentLanguageViewModel : INotifyPropertyChanged
    {
        ILanguageViewModel SelectedLanguage { get; }
        ReactiveCommand<Unit, ILanguageSelectorViewModel> SelectLanguage { get; }
    }
}
