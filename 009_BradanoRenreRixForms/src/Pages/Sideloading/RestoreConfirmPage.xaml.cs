/*
 * Shows a restore confirmation popup and passes the user's choice to the view model's Dismiss
 * command. A background tap or the cancel button executes Dismiss with false, and the restore
 * button executes it with true. Take(1) lets each of these two streams fire at most once. Both
 * subscriptions share one CompositeDisposable, which the first Disappearing event disposes,
 * detaching the handlers.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Rg.Plugins.Popup.Pages;
using Bradano.RenreRix.App.ViewModels.Sideloading;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Pages.Sideloading
{
    public partial class RestoreConfirmPage : PopupPage
    {
        public RestoreConfirmPage(IRestoreConfirmViewModel viewModel)
        {
            this.InitializeComponent();

            this.BindingContext = viewModel;

            // Groups the two choice subscriptions so they can be disposed together when the popup
            // disappears.
            var compositeDisposable = new CompositeDisposable();

            (from _ in Observable.Merge(
                            Observable.FromEventPattern(
                                h => this.BackgroundClicked += h,
                                h => this.BackgroundClicked -= h),
                            Observable.FromEventPattern(
                                h => this.CancelButton.Clicked += h,
                                h => this.CancelButton.Clicked -= h))
                        .Take(1)
             from __ in viewModel.Dismiss.Execute(false)
             select __)
             .Subscribe()
             .DisposeWith(compositeDisposable);

            (from _ in Observable.FromEventPattern(
                            h => this.RestoreButton.Clicked += h,
                            h => this.RestoreButton.Clicked -= h)
                .Take(1)
             from __ in viewModel.Dismiss.Execute(true)
            select __)
            .Subscribe()
            .DisposeWith(compositeDisposable);

            // This subscription stays outside the composite because it is the one that disposes
            // it, and Take(1) ends it after the first Disappearing.
            Observable.FromEventPattern(
                            h => this.Disappearing += h,
                            h => this.Disappearing -= h)
            .Take(1)
            .Subscribe(_ =>
            {
                compositeDisposable.Dispose();
            });
        }
    }
}
