using System;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    public sealed class CollectionViewEffect : RoutingEffect
    {
        /// <summary>
        /// The resolution name must match the platform export. The scroll handlers are properties
        /// rather than events, so each holds exactly one delegate, and assigning it replaces the
        /// previous one.
        /// </summary>
        public CollectionViewEffect() : base("RenreRix.CollectionViewEffect") { }

        /// <summary>
        /// Indicates whether underlying platform view should be listening to mouse wheel scroll events.
        /// </summary>
        public bool EnableScrollWheel { get; set; }
        /// <summary>
        /// Indicates whether underlying platform view should be listening to scroll offset changes.
        /// </summary>
        public bool EnableScrollEvents { get; set; }
        /// <summary>
        /// Raised when the underlying platform view wants to scroll left.
        /// </summary>
        public EventHandler ScrollLeftRequested { get; set; }
        /// <summary>
        /// Raised when the underlying platform view wants to scroll right.
        /// </summary>
        public EventHandler ScrollRightRequested { get; set; }
    }
}
