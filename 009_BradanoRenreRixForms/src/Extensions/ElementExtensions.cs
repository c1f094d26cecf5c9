using System;
using System.Drawing;
using Bradano.RenreRix.Forms.Pages.Home;
using Bradano.RenreRix.Forms.Pages.Publications;
using Xamarin.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class ElementExtensions
    {
        /// <summary>
        /// Walks up the Parent links and returns the nearest ancestor of the type, or null at the
        /// root. The element itself is never tested.
        /// </summary>
        public static TElement FindParentByType<TElement>(this Element element) where TElement : class
        {
            if (element == null) throw new ArgumentNullException(nameof(element));

            return element.Parent is TElement result
                ? result : element.Parent?.FindParentByType<TElement>();
        }

        /// <summary>
        /// The home page, a home section's full list and a publication's contents handle their items'
        /// play, playlist and share requests themselves, so an item view on them leaves those to its page.
        /// </summary>
        public static bool IsOnPageHandlingItemRequests(this Element element)
        {
            var page = element.FindParentByType<Page>();
            return page is HomePage || page is ExpandedHomeSectionPage || page is PublicationTocPage;
        }

        /// <summary>
        /// Needs a Page ancestor. The anchor sits at 75% of the page width and 25% of its height.
        /// For a 400x800 page this gives x=300, y=200, and the same values are used as width and
        /// height.
        /// </summary>
        public static Rectangle GetBoundsForShareMenu(this VisualElement element)
        {
            var bounds = element.FindParentByType<Page>().Bounds;
            var x = (int)(bounds.Width * 0.75);
            var y = (int)(bounds.Height * 0.25);

            return new Rectangle(x, y, x, y);
        }
    }
}
