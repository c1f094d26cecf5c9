using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services
{
    /// <summary>
    /// Lets the user choose where a file is saved, and saves a copy of it there.
    /// </summary>
    public interface IFileSavePicker
    {
        Task SaveAsync(FileResult file, FilePickerFileType fileType, IViewController anchorView);
    }
}
