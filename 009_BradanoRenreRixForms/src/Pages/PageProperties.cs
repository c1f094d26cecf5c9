/*
 * Attaches a PageFlags value to any Xamarin.Forms Page through an attached bindable property, with
 * extension methods to read and write it.
 */
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Pages
{
    public static class PageProperties
    {
        public static PageFlags GetPageFlags(this Page page) =>
            (PageFlags)page.GetValue(PageFlagsProperty);

        public static void SetPageFlags(this Page page, PageFlags flags) =>
            page.SetValue(PageFlagsProperty, flags);

        /// <summary>
        /// Pages that never set it read PageFlags.Default.
        /// </summary>
        public static readonly BindableProperty PageFlagsProperty =
            BindableProperty.CreateAttached(
                "PageFlags",
                typeof(PageFlags),
                typeof(PageProperties),
                PageFlags.Default);
    }
}
