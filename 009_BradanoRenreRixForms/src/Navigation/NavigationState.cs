using System.Diagnostics.CodeAnalysis;

using Bradano.RenreRix.App.Navigation;

using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Navigation
{
    /// <summary>
    /// Represents the navigation stack associated with a certain navigation tab.
    /// </summary>
    public sealed class NavigationState
    {
        /// <summary>
        /// Pairs a tab with the INavigation that holds its page stack; both stay fixed for the
        /// lifetime of this object.
        /// </summary>
        public NavigationState(NavigationTab tab, INavigation navigation)
        {
            this.Tab = tab;
            this.Navigation = navigation;
        }

        public NavigationTab Tab { get; }

        /// <summary>
        /// Gets the <see cref="INavigation"/> object containing the navigation stack for this tab.
        /// </summary>
        public INavigation Navigation { get; }
    }
}
