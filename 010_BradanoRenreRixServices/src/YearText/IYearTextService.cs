/*
 * Fetches the YearText for a year and Language asynchronously.
 */
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit.Entity;

namespace Bradano.RenreRix.Services.YearText
{
    public interface IYearTextService
    {
        Task<YearText> GetYearTextAsync(int year, Language language);
    }
}
