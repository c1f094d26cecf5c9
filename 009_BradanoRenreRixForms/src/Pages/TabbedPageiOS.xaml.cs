/*
 * Builds an iOS tabbed page from a tabbed navigation view model by adding each child view model's
 * content as a tab. Tab changes made in code and by the user both end in OnCurrentPageChanged. It
 * writes the tab index back to the view model, clears every child's selection flag before flagging
 * SelectedChild, and shows only the current page.
 */
namespace Bradano.RenreRix.Forms.Pages
{
    using System;
    using System.Reactive.Linq;
    using Bradano.RenreRix.Forms.ViewModels.Navigation;
    using ReactiveUI;
    using Xamarin.Forms;
    using Bradano.RenreRix.App;
    using static Xamarin.Forms.Internals.EnumerableExtensions;

    public partial class TabbedPageiOS : TabbedPage
    {
        public TabbedPageiOS(ITabbedNavigationViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            
            viewModel.ChildViewModels.ForEach(vm =>
            {
                Children.Add(vm.Content);
            });

            viewModel.SelectedTabChangedProgrammatically
                     .ObserveOn(RxApp.MainThreadScheduler)
                     .Subscribe(newTab =>
                     {
                         // Tab changes made in code set CurrentPage and then call the override
                         // directly, so position, selection and visibility update the same way as
                         // after a user tap.
                         var index = Children.IndexOf(newTab.Content);
                         CurrentPage = Children[index];
                         OnCurrentPageChanged();
                     });
        }

        protected override void OnCurrentPageChanged() {
            base.OnCurrentPageChanged();
            var viewModel = (ITabbedNavigationViewModel)BindingContext;
            viewModel.CurrentPosition = Children.IndexOf(CurrentPage);

            viewModel.ChildViewModels.ForEach(vm => vm.IsSelected = false);
            viewModel.SelectedChild.IsSelected = true;

            foreach (var child in Children) {
                child.IsVisible = child == CurrentPage;
            }
        }
    }
}
