/*
 * Starts a view model's asynchronous load once: when the page first appears on Android, or when
 * its binding context first changes on other platforms. The load runs on the thread pool, and the
 * optional callback follows only a successful load. Faults from either the load or the callback
 * are rethrown on the ReactiveUI main thread scheduler.
 */
using System;
using ReactiveUI;
using System.Threading.Tasks;
using Bradano.RenreRix.App;
using Xamarin.Forms;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class ContentPageExtensions
    {
        public static void Load<TViewModel>(this ContentPage page, TViewModel viewModel,
            CompositeDisposable disposable = null, Action<TViewModel> onLoaded = null) where TViewModel : IAsyncViewModel
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                page.LoadOnAppearing(viewModel, disposable, onLoaded);
            }
            else
            {
                page.LoadOnBindingContextChanged(viewModel, disposable, onLoaded);
            }
        }

        public static void LoadOnBindingContextChanged<TViewModel>(this ContentPage page, TViewModel viewModel,
            CompositeDisposable disposable = null, Action<TViewModel> onLoaded = null) where TViewModel : IAsyncViewModel
        {
            page.BindingContextChanged += BindingContextChanged;

            void BindingContextChanged(object sender, EventArgs e)
            {
                // The handler removes itself first, so later binding context changes don't start
                // the load again.
                page.BindingContextChanged -= BindingContextChanged;

                // When a CompositeDisposable is given, the view model is added to it and is
                // disposed along with it.
                if (disposable != null)
                {
                    viewModel.DisposeWith(disposable);
                }

                var loading = Task.Run(viewModel.TryLoadingAsync);
                // If loading faults, this OnlyOnRanToCompletion continuation is canceled and the
                // fault handler chained after it does not run. Each exception is therefore
                // reported once: load faults by the next continuation, callback faults by the
                // chained one.
                loading.ContinueWith(task => onLoaded?.Invoke(viewModel), TaskContinuationOptions.OnlyOnRanToCompletion)
                    .ContinueWith(task => MarshalExceptionToMainThread(task), TaskContinuationOptions.OnlyOnFaulted);
                loading.ContinueWith(task => MarshalExceptionToMainThread(task), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public static void LoadOnAppearing<TViewModel>(this ContentPage page, TViewModel viewModel,
            CompositeDisposable disposable = null, Action<TViewModel> onLoaded = null) where TViewModel : IAsyncViewModel
        {
            page.Appearing += Appearing;

            void Appearing(object sender, EventArgs e)
            {
                page.Appearing -= Appearing;

                if (disposable != null)
                {
                    viewModel.DisposeWith(disposable);
                }

                var loading = Task.Run(viewModel.TryLoadingAsync);
                // Unlike the binding-context variant, this callback is scheduled on the
                // synchronization context that is current when Appearing is raised.
                loading.ContinueWith(task => onLoaded?.Invoke(viewModel), CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext())
                    .ContinueWith(task => MarshalExceptionToMainThread(task), TaskContinuationOptions.OnlyOnFaulted);
                loading.ContinueWith(task => MarshalExceptionToMainThread(task), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private static void MarshalExceptionToMainThread(Task task)
        {
            // task.Exception is an AggregateException. Its first inner exception is thrown, or the
            // aggregate itself if it has none, from inside a subscription on
            // RxApp.MainThreadScheduler.
            Observable.Return(task.Exception)
                .ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => throw ex?.InnerException ?? ex);
        }
    }
}
