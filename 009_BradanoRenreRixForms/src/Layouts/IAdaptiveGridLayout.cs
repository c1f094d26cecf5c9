namespace Bradano.RenreRix.Forms.Layouts
{
    /// <summary>
    /// A grid of equal cells whose column count follows the width it is given, within the limits
    /// set here.
    /// </summary>
    public interface IAdaptiveGridLayout
    {
        int ChildCount { get; }
        double Spacing { get; }
        double MinCellWidth { get; set; }
        double MaxCellWidth { get; set; }
        int MinColumnCount { get; set; }
        int MaxColumnCount { get; set; }
        CellHeightBehavior CellHeightBehavior { get; set; }
        double ExtraHeightSpacing { get; }
        double RequestedCellHeight { get; }
    }

    /// <summary>
    /// Works out the grid's cells for the size given.
    /// </summary>
    public interface IAdaptiveGridController
    {
        GridProperties CalculateLayout(double width, double height, IAdaptiveGridLayout layout);
    }

    public enum CellHeightBehavior
    {
        /// <summary>Cells are RequestedCellHeight high.</summary>
        Specified,
        EqualToWidth,
        /// <summary>Cells are as high as wide plus ExtraHeightSpacing.</summary>
        EqualToWidthPlusSpacing,
    }
}
