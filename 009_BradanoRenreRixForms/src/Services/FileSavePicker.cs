/*
 * Routes file-save requests to an IFileSavePicker. A picker set through TestInstance takes
 * priority, and the one from the service locator is used otherwise.
 */
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Services {
    public static class FileSavePicker {
        /// <summary>
        /// AsyncLocal scopes the override to the current async flow and the calls it starts, so
        /// parallel flows keep separate overrides.
        /// </summary>
        static readonly AsyncLocal<IFileSavePicker> TransientAsyncLocal = new AsyncLocal<IFileSavePicker>();

        public static IFileSavePicker TestInstance {
            get => TransientAsyncLocal.Value;
            set => TransientAsyncLocal.Value = value;
        }

        private static IFileSavePicker DefaultInstance =>
            ServiceLocator.Current.GetInstance<IFileSavePicker>();

        public static Task SaveAsync(
            FileResult file,
            FilePickerFileType fileType = default,
            IViewController anchorView = default) {
            // The locator is queried on every call when no override exists, never cached.
            return (TestInstance ?? DefaultInstance).SaveAsync(file, fileType, anchorView);
        }
    }
}
