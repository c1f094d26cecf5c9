/*
 * Chooses the card view for each library item by the view-model interface it implements, giving
 * both card kinds the same row height and rejecting any other item.
 */
using System;
using Xamarin.Forms;
using Bradano.RenreRix.App.Media;
using Bradano.RenreRix.App.Publications;
using Bradano.RenreRix.Forms.Resources;

namespace Bradano.RenreRix.Forms.Views.Library
{
    public sealed class LibraryItemDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Read once for the type from idiom-specific resources, so every card from either template
        /// gets this height.
        /// </summary>
        static readonly double ItemCardRowHeight = ResourceService.GetOnIdiom<double>("ItemCardRowHeight");

        protected override DataTemplate OnSelectTemplate(
            object item,
            BindableObject container)
        {
            // An item implementing both interfaces gets the publication view, because this check
            // runs first.
            if (item is IPublicationCardViewModel)
            {
                return new DataTemplate(() => 
                    new PublicationItemView
                    {
                        HeightRequest = LibraryItemDataTemplateSelector.ItemCardRowHeight
                    });
            }
            else if (item is IMediaCardViewModel)
            {
                return new DataTemplate(() =>
                    new MediaItemView
                    {
                        HeightRequest = LibraryItemDataTemplateSelector.ItemCardRowHeight
                    });
            }

            // Any item matching neither interface, null included, throws here.
            throw new NotSupportedException("Unsupported library item type.");
        }
    }

}
