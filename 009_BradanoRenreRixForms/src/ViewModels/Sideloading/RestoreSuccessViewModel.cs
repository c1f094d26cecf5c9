using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    /// <summary>
    /// Concrete implementation of the restore success view model.
    /// </summary>
    public class RestoreSuccessViewModel : IRestoreSuccessViewModel
    {
        /// <summary>
        /// Initializes a new RestoreSuccessViewModel.
        /// </summary>
        public RestoreSuccessViewModel()
        {
            // Both labels are read once from the resources; nothing here changes after
            // construction.
            RestoreSuccessLabel = AppResources.message_restore_successful;
            CloseLabel = AppResources.action_close;
        }

        /// <summary>
        /// Gets the restore success label.
        /// </summary>
        /// <value>The restore success label.</value>
        public string RestoreSuccessLabel { get; }

        /// <summary>
        /// Gets the close label.
        /// </summary>
        /// <value>The close label.</value>
        public string CloseLabel { get; }
    }
}
