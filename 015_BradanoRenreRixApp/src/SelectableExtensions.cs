/*
 * Helpers that read and set the selection flags of ISelectable items, on one item or across a
 * sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bradano.RenreRix.App
{
    public static class SelectableExtensions
    {
        public static void ToggleSelected(this ISelectable obj)
        {
            // A disabled item always ends up unselected, even if it was selected.
            obj.Selected = !obj.Selected && obj.SelectionEnabled;
        }

        public static bool HasSelected(this IEnumerable<ISelectable> objects)
        {
            // Stops at the first selected item; an empty sequence gives false.
            return objects.Any(obj => obj.Selected);
        }

        public static void ClearSelected(this IEnumerable<ISelectable> objects)
        {
            foreach (var obj in objects)
            {
                // Only Selected is cleared; SelectionEnabled keeps its value.
                obj.Selected = false;
            }
        }

        public static void EnableSelection(this IEnumerable<ISelectable> objects)
        {
            foreach (var obj in objects)
            {
                obj.SelectionEnabled = true;
            }
        }

        public static void DisableSelection(this IEnumerable<ISelectable> objects)
        {
            foreach (var obj in objects)
            {
                // Disabling leaves Selected unchanged, so selected items stay selected until
                // cleared or toggled.
                obj.SelectionEnabled = false;
            }
        }
    }
}
