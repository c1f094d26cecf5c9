/*
 * Stacks children at their measured size along the orientation axis, each one Spacing after the
 * previous, unless any child expands along that axis, in which case base StackLayout layout is
 * used. Each child is measured with margins, placed at its requested width and height, and the
 * next origin is moved past its far edge.
 */
using System.Linq;
using Xamarin.Forms;
using Bradano.RenreRix.Forms.Extensions;

namespace Bradano.RenreRix.Forms.Layouts
{
    public class ResizableStackLayout : StackLayout
    {
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // An expanding child along the stack axis needs the base layout to share out leftover
            // space, so that case is handed off.
            if (Children.Any(child => Orientation == StackOrientation.Vertical ? child.VerticalOptions.Expands : child.HorizontalOptions.Expands))
            {
                base.LayoutChildren(x, y, width, height);

                return;
            }

            // Vertical moves Y to the bottom plus spacing, horizontal moves X to the right plus
            // spacing; the other coordinate stays at the origin.
            var boundsIncrementor = Orientation == StackOrientation.Vertical
                ? (LayoutBoundsIncrementor)((double spacing, ref Rectangle bounds) => bounds.Y = bounds.Bottom + spacing)
                : (double spacing, ref Rectangle bounds) => bounds.X = bounds.Right + spacing;
            
            Rectangle rect = new Rectangle
            {
                X = x,
                Y = y
            };

            double stackSpacing = Spacing;

            foreach (var child in Children)
            {
                VisualElement visualChild = (VisualElement)child;
                // Every child is measured against the full width and height, not against the space
                // left after the previous children.
                SizeRequest childRequest = visualChild.Measure(width, height, MeasureFlags.IncludeMargins);
                Size request = childRequest.Request;

                rect.Width = request.Width;
                rect.Height = request.Height;
                LayoutChildIntoBoundingRegion(visualChild, rect);

                // Example: a child 40 high placed at Y 0 with spacing 6 puts the next child at Y
                // 46.
                boundsIncrementor(stackSpacing, ref rect);
            }
        }

        /// <summary>
        /// Rectangle is a struct, so it is passed by ref for the update to reach the loop's rect.
        /// </summary>
        delegate void LayoutBoundsIncrementor(double spacing, ref Rectangle bounds);
    }
}
