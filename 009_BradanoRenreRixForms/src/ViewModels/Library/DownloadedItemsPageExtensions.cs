/*
 * Shows a sort menu with four choices for downloaded items and applies the one the user picks to
 * the view model. The choice that matches the current sort type is marked as the highlighted
 * (Destructive) button.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Validation;
using Bradano.RenreRix.Forms.Services.Popup;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.Forms.ViewModels.Library
{
    public static class DownloadedItemsPageExtensions
    {
        public static async Task ShowSortMenuAsync(this IDownloadedItemsPage viewModel, Xamarin.Forms.IPageController anchor, int anchorToolbarItemIndex, IPopupService popupService, System.Reactive.Disposables.CompositeDisposable disposable)
        {
            var buttons = new List<PopupButton>();

            // The order of these four Add calls matters, because the selected index is cast
            // straight to DownloadedSortType. For example, picking the third button gives index 2,
            // which becomes the enum member whose numeric value is 2.
            buttons.Add(new PopupButton(AppResources.label_sort_title, viewModel.CurrentSortType == DownloadedSortType.Title ? PopupButtonType.Destructive : PopupButtonType.Default));
            buttons.Add(new PopupButton(AppResources.label_sort_frequently_used, viewModel.CurrentSortType == DownloadedSortType.FrequentlyUsed ? PopupButtonType.Destructive : PopupButtonType.Default));
            buttons.Add(new PopupButton(AppResources.label_sort_rarely_used, viewModel.CurrentSortType == DownloadedSortType.RarelyUsed ? PopupButtonType.Destructive : PopupButtonType.Default));
            buttons.Add(new PopupButton(AppResources.label_sort_largest_size, viewModel.CurrentSortType == DownloadedSortType.LargestSize ? PopupButtonType.Destructive : PopupButtonType.Default));

            var popup = new Popup(buttons, title: AppResources.action_sort_by);
            var selectedIndex = await popupService.ShowAsync(popup, anchor, anchorToolbarItemIndex);

            // An index of -1 means the popup was dismissed without a choice, so the current sort
            // stays as it is.
            if (selectedIndex != -1)
            {
                await viewModel.SetCurrentSortTypeAsync((DownloadedSortType)selectedIndex);
            }
        }
    }
}
