/*
 * Computes a uniform grid from the available width. It fits as many columns as the minimum cell
 * width and spacing allow, clamps that count, and splits the width into equal cells. It then picks
 * a cell height by behavior and derives the row count and total size.
 */
using System;
namespace Bradano.RenreRix.Forms.Layouts
{
    public class UniformGridController : IAdaptiveGridController
    {
        public GridProperties CalculateLayout(double width, double height, IAdaptiveGridLayout layout)
        {
            // An unmeasured (-1) or unbounded width, or no children, returns the default result
            // before the cell width is validated.
            if (width == -1 || double.IsInfinity(width) || layout.ChildCount <= 0)
            {
                return default;
            }
            var spacing = layout.Spacing;
            var minColumnWidth = layout.MinCellWidth;
            if (minColumnWidth == 0)
            {
                throw new ArgumentException("Minimum cell width must be greater than zero.");
            }
            int cellWidth;
            // Each column except the last needs one spacing, so spacing is added to both sides:
            // width 330, spacing 10 and minimum 100 give floor(340/110) = 3.
            var columnCount = (int)Math.Floor((width + spacing) / (minColumnWidth + spacing));
            // The minimum is applied last, so it wins if it exceeds the maximum.
            columnCount = Math.Max(Math.Min(columnCount, layout.MaxColumnCount), layout.MinColumnCount);
            cellWidth = (int)((width - (spacing * (columnCount - 1))) / columnCount);
            cellWidth = (int)Math.Min(layout.MaxCellWidth, cellWidth);
            double cellHeight;
            if (layout.CellHeightBehavior == CellHeightBehavior.EqualToWidth)
            {
                cellHeight = cellWidth;
            }
            else if (layout.CellHeightBehavior == CellHeightBehavior.EqualToWidthPlusSpacing)
            {
                cellHeight = cellWidth + layout.ExtraHeightSpacing;
            }
            else
            {
                cellHeight = layout.RequestedCellHeight;
            }
            // For example, 7 children in 3 columns need 3 rows.
            var rowCount = (int)Math.Ceiling(layout.ChildCount / (double)columnCount);
            return new GridProperties
            {
                CellWidth = cellWidth,
                CellHeight = cellHeight,
                ColumnCount = columnCount,
                RowCount = rowCount,
                Size = new Xamarin.Forms.Size(
                    columnCount * cellWidth + (columnCount - 1) * spacing,
                    rowCount * cellHeight + (rowCount - 1) * spacing)
            };
        }
    }
}
