/*
 * Builds the home screen's online section: a fixed array of link items, each with a do-nothing
 * Select command, plus one stream that emits a link's URI whenever that link's command runs. The
 * same item instances back both the bound collection and the stream, so selecting a displayed item
 * is what produces a navigation request.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.App.Home;
using Bradano.RenreRix.App.Strings;

namespace Bradano.RenreRix.App.ViewModels.Home
{
    internal sealed class OnlineSectionViewModel : ReactiveObject, IHomeViewModel.IOnlineSectionViewModel
    {
        public OnlineSectionViewModel()
        {
            OnlineLinkItemModel[] onlineLinkItemModels =
            {
                new OnlineLinkItemModel(AppResources.navigation_official_website, "nav_jworg.png", "nav_jworg_small.png", new Uri("https://www.publisher.example")),
                new OnlineLinkItemModel(AppResources.navigation_online_broadcasting, "nav_jwb.png", "nav_jwb_small.png", new Uri("https://www.publisher.example/open?docid=1011214")),
                new OnlineLinkItemModel(AppResources.navigation_online_library, "nav_onlinelibrary.png", "nav_onlinelibrary_small.png", new Uri("http://library.publisher.example")),
                new OnlineLinkItemModel(AppResources.navigation_online_donation, "nav_donation.png", "nav_donation_small.png", new Uri("https://donate.publisher.example?referer=renrerix")),
                new OnlineLinkItemModel(AppResources.navigation_online_help, "nav_help.png", "nav_help_small.png", new Uri("https://www.publisher.example/open?docid=802013000")),
            };
            LinkItems = new ObservableCollection<IHomeViewModel.IOnlineSectionViewModel.IOnlineLinkItemViewModel>(onlineLinkItemModels);
            // ToObservable yields the five items, and SelectMany subscribes to each item's Select
            // results, mapping each execution to that item's URI. Items added to LinkItems later
            // are not part of this stream.
            WebLinkNavigationRequested = onlineLinkItemModels
                .ToObservable()
                .SelectMany(link => link.Select.Select(_ => link.NavigationUri));
        }

        public string SectionTitle { get; } = AppResources.navigation_online;

        public ObservableCollection<IHomeViewModel.IOnlineSectionViewModel.IOnlineLinkItemViewModel> LinkItems { get; }
        public IObservable<Uri> WebLinkNavigationRequested { get; }

        private sealed class OnlineLinkItemModel : ReactiveObject, IHomeViewModel.IOnlineSectionViewModel.IOnlineLinkItemViewModel
        {
            /// <summary>
            /// The empty action returns Unit. Each execution emits that Unit, which the section's
            /// stream turns into a navigation URI.
            /// </summary>
            public ReactiveCommand<Unit, Unit> Select { get; } = ReactiveCommand.Create(() => { });

            /// <summary>
            /// smallImage is accepted but not kept on the item.
            /// </summary>
            public OnlineLinkItemModel(string label, string image, string smallImage, Uri navigationUri)
            {
                Label = label;
                Image = image;
                NavigationUri = navigationUri;
            }

            public Uri NavigationUri { get; }
            public string Label { get; }
            public string Image { get; }
        }
    }
}
