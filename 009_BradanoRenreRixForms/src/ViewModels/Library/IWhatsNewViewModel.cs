/*
 * Gatekeeper client showing new content, with title, empty-state text and an async catalog update
 * check.
 */
using System.Reactive.Linq;
using System.Threading.Tasks;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.Forms.ViewModels.Library
{
    public interface IWhatsNewViewModel : IGatekeeperClient
    {
        string Title { get; }
        string EmptyStateLabel { get; }
        Task CheckCatalogUpdateAsync();
    }
}
