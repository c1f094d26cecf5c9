/*
 * One titled choice in a setting selector, chosen asynchronously through SelectAsync.
 */
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.ViewModels.Settings
{
    public interface ISettingOptionViewModel
    {
        public string Title { get; }
        Task SelectAsync();
    }
}
