/*
 * Holds a source string given at construction and exposes it unchanged through a read-only
 * property.
 */
using ReactiveUI;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.ViewModels.Settings
{
    public class SettingsWebViewModel : ISettingsWebViewModel
    {
        public SettingsWebViewModel(string source)
        {
            Source = source;
        }

        public string Source { get; }
    }
}
