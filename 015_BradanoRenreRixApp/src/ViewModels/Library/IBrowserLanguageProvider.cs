/*
 * Supplies the languages available to the browser, loaded asynchronously.
 */
using Bradano.Meps.MepsUnit.Entity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App.ViewModels.Library
{
    public interface IBrowserLanguageProvider
    {
        Task<IEnumerable<Language>> GetLanguagesAsync();
    }
}
