using Bradano.RenreRix.Core.Utilities;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Forms.ViewModels
{
    /// <summary>
    /// Searchable by string, through both its localized and vernacular names.
    /// </summary>
    public interface ILanguageViewModel : ISearchable<string>
    {
        Language Language { get; }
        string LocalizedName { get; }
        string VernacularName { get; }
    }
}
