/*
 * A grid layout that asks its controller for the grid on both passes: once in OnMeasure for its
 * size and again in LayoutChildren for the cell size. It passes itself as the IAdaptiveGridLayout,
 * so the controller reads the spacing, width, column and height properties here. BindableLayout
 * creates the children from ItemsSource and ItemTemplate. Each grid property invalidates the
 * layout when it changes, so the next measure works the cells out again.
 */
using System.Collections;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Layouts
{
    /// <summary>
    /// Lays its children out row by row in the cells its controller works out; the children are
    /// made from ItemsSource with ItemTemplate.
    /// </summary>
    public class AdaptiveGridLayout : Layout<View>, IAdaptiveGridLayout
    {
        /// <summary>
        /// Setting this forwards to BindableLayout, which makes one child per item with
        /// ItemTemplate.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(AdaptiveGridLayout),
            propertyChanged: (bindable, oldValue, newValue) => BindableLayout.SetItemsSource(bindable, (IEnumerable)newValue));

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(AdaptiveGridLayout),
            propertyChanged: (bindable, oldValue, newValue) => BindableLayout.SetItemTemplate(bindable, (DataTemplate)newValue));

        /// <summary>
        /// GridProperty takes the property's type from its default, so the defaults are typed
        /// literals: 0d makes Spacing a double property, while 1 makes MinColumnCount an int.
        /// </summary>
        public static readonly BindableProperty SpacingProperty = GridProperty(nameof(Spacing), 0d);
        public static readonly BindableProperty MinCellWidthProperty = GridProperty(nameof(MinCellWidth), 0d);
        /// <summary>
        /// The maximum bounds default to the largest value of their type, which leaves width and
        /// column count unlimited.
        /// </summary>
        public static readonly BindableProperty MaxCellWidthProperty = GridProperty(nameof(MaxCellWidth), double.MaxValue);
        public static readonly BindableProperty MinColumnCountProperty = GridProperty(nameof(MinColumnCount), 1);
        public static readonly BindableProperty MaxColumnCountProperty = GridProperty(nameof(MaxColumnCount), int.MaxValue);
        public static readonly BindableProperty CellHeightBehaviorProperty = GridProperty(nameof(CellHeightBehavior), CellHeightBehavior.Specified);
        public static readonly BindableProperty ExtraHeightSpacingProperty = GridProperty(nameof(ExtraHeightSpacing), 0d);
        public static readonly BindableProperty RequestedCellHeightProperty = GridProperty(nameof(RequestedCellHeight), 0d);

        /// <summary>
        /// Both the measure and arrange passes go through this controller.
        /// </summary>
        private readonly IAdaptiveGridController _controller;

        public AdaptiveGridLayout(IAdaptiveGridController controller)
        {
            _controller = controller;
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
        public double MinCellWidth { get => (double)GetValue(MinCellWidthProperty); set => SetValue(MinCellWidthProperty, value); }
        public double MaxCellWidth { get => (double)GetValue(MaxCellWidthProperty); set => SetValue(MaxCellWidthProperty, value); }
        public int MinColumnCount { get => (int)GetValue(MinColumnCountProperty); set => SetValue(MinColumnCountProperty, value); }
        public int MaxColumnCount { get => (int)GetValue(MaxColumnCountProperty); set => SetValue(MaxColumnCountProperty, value); }
        public CellHeightBehavior CellHeightBehavior { get => (CellHeightBehavior)GetValue(CellHeightBehaviorProperty); set => SetValue(CellHeightBehaviorProperty, value); }
        public double ExtraHeightSpacing { get => (double)GetValue(ExtraHeightSpacingProperty); set => SetValue(ExtraHeightSpacingProperty, value); }
        public double RequestedCellHeight { get => (double)GetValue(RequestedCellHeightProperty); set => SetValue(RequestedCellHeightProperty, value); }

        /// <summary>
        /// Lets the controller see how many cells it must fit.
        /// </summary>
        public int ChildCount => Children.Count;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) =>
            new SizeRequest(_controller.CalculateLayout(widthConstraint, heightConstraint, this).Size);

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // Worked out again for the size actually given, which can differ from the constraints
            // passed to OnMeasure.
            var grid = _controller.CalculateLayout(width, height, this);
            // A column count of zero places no child, and also keeps the modulo and division below
            // from dividing by zero.
            for (var i = 0; i < Children.Count && grid.ColumnCount > 0; i++)
            {
                // With 3 columns, child 4 goes to column 1, row 1; with CellWidth 100 and Spacing
                // 8 its left edge is x + 108.
                var column = i % grid.ColumnCount;
                var row = i / grid.ColumnCount;
                LayoutChildIntoBoundingRegion(Children[i], new Rectangle(
                    x + column * (grid.CellWidth + Spacing), y + row * (grid.CellHeight + Spacing), grid.CellWidth, grid.CellHeight));
            }
        }

        /// <summary>A property that changes the cells, so the grid is measured again.</summary>
        private static BindableProperty GridProperty<T>(string name, T defaultValue) =>
            BindableProperty.Create(name, typeof(T), typeof(AdaptiveGridLayout), defaultValue,
                propertyChanged: (bindable, oldValue, newValue) => ((AdaptiveGridLayout)bindable).InvalidateLayout());
    }
}
