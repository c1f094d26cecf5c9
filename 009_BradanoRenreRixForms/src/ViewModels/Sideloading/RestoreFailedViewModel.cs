using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    /// <summary>
    /// Concrete implementation of the restore failed view model.
    /// </summary>
    public class RestoreFailedViewModel : IRestoreFailedViewModel
    {
        /// <summary>
        /// Initializes a new RestoreFailedViewModel.
        /// </summary>
        public RestoreFailedViewModel()
        {
            // These labels are fixed text read from the resources once at construction.
            RestoreFailedLabel = AppResources.message_restore_failed;
            FailedExplanationLabel =
                AppResources.message_restore_failed_explanation;
            CloseLabel = AppResources.action_close;
        }

        /// <summary>
        /// Gets the restore failed label.
        /// </summary>
        /// <value>The restore failed label.</value>
        public string RestoreFailedLabel { get; }

        /// <summary>
        /// Gets the failed explanation label.
        /// </summary>
        /// <value>The failed explanation label.</value>
        public string FailedExplanationLabel { get; }

        /// <summary>
        /// Gets the close label.
        /// </summary>
        /// <value>The close label.</value>
        public string CloseLabel { get; }
    }
}
