/*
 * Exposes one read-only Source string for a settings web view.
 */
namespace Bradano.RenreRix.Forms.ViewModels.Settings
{
    public interface ISettingsWebViewModel
    {
        public string Source { get; }
    }
}
