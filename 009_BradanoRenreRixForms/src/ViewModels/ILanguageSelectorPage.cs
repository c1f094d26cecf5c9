/*
 * Page that can show a language selector anchored to a toolbar item by index, and set the content
 * language.
 */
using System.Threading.Tasks;
using Bradano.Meps.MepsUnit.Entity;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels
{
    public interface ILanguageSelectorPage
    {
        Task ShowLanguageSelectorAsync(IPageController anchor, int anchorToolbarItemIndex);
        Task SetContentLanguageAsync(Language contentLanguage);
    }
}
