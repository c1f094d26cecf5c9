/*
 * Searchable language entry with its language entity, localized and vernacular names, numeric id
 * and a select command.
 */
using Bradano.RenreRix.Core.Utilities;
using System.Reactive;
using ReactiveUI;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.App
{
    public interface ILanguageViewModel : ISearchable<string>
    {
        Language Language { get; }
        string LocalizedName { get; }
        string VernacularName { get; }
        int LanguageId { get; }
        ReactiveCommand<Unit, Unit> Select { get; }
    }
}
