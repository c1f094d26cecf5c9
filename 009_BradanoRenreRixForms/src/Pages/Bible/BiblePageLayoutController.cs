/*
 * Chooses a Bible page layout from the available width and height and applies it to a BiblePage.
 * UpdateLayout sorts the size into one of five breakpoints and looks up that breakpoint's fixed
 * LayoutDefinition in a static table. It sets the page's orientation and stack padding, then
 * copies cell sizing and column limits onto the Hebrew and Greek grids through UpdateGrid. The
 * controller holds no state besides the page it was built for, so each call recomputes everything
 * from the given size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using System.Reactive;
using System.Reactive.Linq;

using Splat;

using Xamarin.Forms;

using Bradano.Meps.MepsUnit.Entity;
using Bradano.Meps.RenreRix.Userdata;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using Bradano.RenreRix.Forms.Resources;
using Bradano.RenreRix.Forms.Markup;

using Xamarin.Forms.Xaml;


using Validation;

namespace Bradano.RenreRix.Forms.Pages.Bible
{
    public class BiblePageLayoutController
    {
        #region "Layout breakpoints"

        /// <summary>
        /// Each member has exactly one entry in LayoutDefinitionLookup, which UpdateLayout reads
        /// with the indexer.
        /// </summary>
        private enum BibleLayoutBreakpoint
        {
            /// <summary>
            /// Compact width -- typical smartphone in portrait mode
            /// Uses at least 4 columns and square tiles
            /// </summary>
            WidthCompact,

            /// <summary>
            /// Compact width, landscape mode -- typical smartphone in landscape mode
            /// Uses at least 4 columns and square tiles
            /// </summary>
            WidthCompactLandscape,

            /// <summary>
            /// Width up to 800
            /// Uses column counts of 4-5
            /// </summary>
            Width800,

            /// <summary>
            /// Width 800-1200
            /// Uses column counts of 5-7
            /// </summary>
            Width1200,

            /// <summary>
            /// Width > 1200
            /// Uses a single row layout: N columns, 1 row
            /// </summary>
            WidthLargest
        }

        /// <summary>
        /// Orientation and Padding are applied to the page; the remaining settings go to each grid
        /// through UpdateGrid.
        /// </summary>
        private class LayoutDefinition
        {
            public StackOrientation Orientation { get; set; }

            public Thickness Padding { get; set; }

            public Layouts.CellHeightBehavior CellHeightBehavior { get; set; }

            public double MaxCellWidth { get; set; }

            public double MinCellWidth { get; set; }

            public int MaxColumnCount { get; set; }

            public int MinColumnCount { get; set; }
        }

        /// <summary>
        /// Any width at or below this value counts as compact, whatever the height.
        /// </summary>
        public const double WidthThresholdCompact = 480.0;

        /// <summary>
        /// This limit is above WidthThreshold800, so a wide, short window is still compact
        /// landscape. For example, 830 by 400 has a ratio of about 2.08 and does not become
        /// Width1200.
        /// </summary>
        private const double WidthThresholdCompactLandscape = 853.0;

        private const double WidthThreshold800 = 800.0;

        private const double WidthThreshold1200 = 1200.0;

        private const double PaddingCompact = 16;

        private const double PaddingFullSize = 24;

        /// <summary>
        /// These fixed counts apply only to a horizontal definition, where they replace the
        /// definition's min and max column counts for the Hebrew and Greek grids.
        /// </summary>
        private const int HebrewColumnCountHorizontal = 4;

        private const int GreekColumnCountHorizontal = 3;

        /// <summary>
        /// The compact entries set the min and max cell width to 60 and MaxColumnCount to
        /// Int32.MaxValue, so the column count has no upper bound. WidthLargest leaves both column
        /// counts at the default 0, which UpdateGrid never reads because horizontal layouts use the
        /// fixed per-grid counts.
        /// </summary>
        private static readonly Dictionary<BibleLayoutBreakpoint, LayoutDefinition> LayoutDefinitionLookup = new Dictionary<BibleLayoutBreakpoint, LayoutDefinition>
        {
            [BibleLayoutBreakpoint.WidthCompact] = new LayoutDefinition
           {
               Orientation = StackOrientation.Vertical,
               CellHeightBehavior = Layouts.CellHeightBehavior.EqualToWidth,
               MinCellWidth = 60,
               MaxCellWidth = 60,
               MinColumnCount = 4,
               MaxColumnCount = Int32.MaxValue,
               Padding = new Thickness(PaddingCompact, 0)
           },
            [BibleLayoutBreakpoint.WidthCompactLandscape] = new LayoutDefinition
            {
                Orientation = StackOrientation.Vertical,
                CellHeightBehavior = Layouts.CellHeightBehavior.EqualToWidth,
                MinCellWidth = 60,
                MaxCellWidth = 60,
                MinColumnCount = 4,
                MaxColumnCount = Int32.MaxValue,
                Padding = new Thickness(PaddingFullSize, 0)
            },
            [BibleLayoutBreakpoint.Width800] = new LayoutDefinition
            {
                Orientation = StackOrientation.Vertical,
                CellHeightBehavior = Layouts.CellHeightBehavior.Specified,
                MinCellWidth = 90,
                MaxCellWidth = 142,
                MinColumnCount = 4,
                MaxColumnCount = 5,
                Padding = new Thickness(PaddingFullSize, 0)
            },
            [BibleLayoutBreakpoint.Width1200] = new LayoutDefinition
            {
                Orientation = StackOrientation.Vertical,
                CellHeightBehavior = Layouts.CellHeightBehavior.Specified,
                MinCellWidth = 136,
                MaxCellWidth = 160,
                MinColumnCount = 5,
                MaxColumnCount = 7,
                Padding = new Thickness(PaddingFullSize, 0)
            },
            [BibleLayoutBreakpoint.WidthLargest] = new LayoutDefinition
            {
                Orientation = StackOrientation.Horizontal,
                CellHeightBehavior = Layouts.CellHeightBehavior.Specified,
                MinCellWidth = 136,
                MaxCellWidth = 200,
                Padding = new Thickness(PaddingFullSize, 0)

                // N.B. don't use min/max column count, otherwise the horizontal StackLayout height might be too short and cut off with the ScrollView
            }
        };

        #endregion

        private readonly BiblePage _biblePage;

        public BiblePageLayoutController(BiblePage biblePage)
        {
            _biblePage = biblePage;
        }

        /// <summary>
        /// Thresholds are inclusive, so a width of exactly 480 is compact and exactly 800 is
        /// Width800. For example, 700 by 400 has a ratio of 1.75, at least 4/3, so it is compact
        /// landscape, while 700 by 600 has a ratio of about 1.17 and falls through to Width800. A
        /// height of zero gives an infinite ratio, so widths from just over 480 up to 853 then
        /// count as landscape.
        /// </summary>
        public void UpdateLayout(double width, double height)
        {
            BibleLayoutBreakpoint currentBreakpointArea;

            if (width <= WidthThresholdCompact)
            {
                currentBreakpointArea = BibleLayoutBreakpoint.WidthCompact;
            }
            else if (width <= WidthThresholdCompactLandscape &&
                width / height >= 4.0 / 3.0)
            {
                currentBreakpointArea = BibleLayoutBreakpoint.WidthCompactLandscape;
            }
            else if (width <= WidthThreshold800)
            {
                currentBreakpointArea = BibleLayoutBreakpoint.Width800;
            }
            else if (width <= WidthThreshold1200)
            {
                currentBreakpointArea = BibleLayoutBreakpoint.Width1200;
            }
            else
            {
                currentBreakpointArea = BibleLayoutBreakpoint.WidthLargest;
            }

            var currentDef = LayoutDefinitionLookup[currentBreakpointArea];

            _biblePage.Orientation = currentDef.Orientation;

            _biblePage.BibleBookGridStackPadding = currentDef.Padding;

            // A grid is updated only if it is non-null and implements the adaptive grid interface;
            // otherwise it is skipped without error.
            if (_biblePage.HebrewGrid is Layouts.IAdaptiveGridLayout hebrewGrid)
            {
                UpdateGrid(hebrewGrid, currentDef, HebrewColumnCountHorizontal);
            }

            if (_biblePage.GreekGrid is Layouts.IAdaptiveGridLayout greekGrid)
            {
                UpdateGrid(greekGrid, currentDef, GreekColumnCountHorizontal);
            }
        }

        #region "Internal helper methods"

        /// <summary>
        /// Cell settings are copied unchanged. For a horizontal definition both column counts are
        /// set to the same fixed value, such as 4 for Hebrew and 3 for Greek, so the grid keeps
        /// exactly that many columns; otherwise the definition's range is used, such as 5 to 7 for
        /// Width1200.
        /// </summary>
        private void UpdateGrid(Layouts.IAdaptiveGridLayout grid, LayoutDefinition definition, int horizontalColumnCount)
        {
            grid.CellHeightBehavior = definition.CellHeightBehavior;
            grid.MaxCellWidth = definition.MaxCellWidth;
            grid.MinCellWidth = definition.MinCellWidth;

            if (definition.Orientation == StackOrientation.Horizontal)
            {
                grid.MinColumnCount = grid.MaxColumnCount = horizontalColumnCount;
            }
            else
            {
                grid.MaxColumnCount = definition.MaxColumnCount;
                grid.MinColumnCount = definition.MinColumnCount;
            }
        }

        #endregion
    }
}
