/*
 * Registers, in a Splat resolver, the current projection configuration and an Android activation
 * fetcher that tells ReactiveUI when views become active. The static constructor runs before
 * Register and forces mode detection to report neither design mode nor a unit test runner.
 * Register works only once, guarded by a flag.
 */
using System;
using System.Reactive.Linq;
using System.Reflection;
using Android.Views;
using ReactiveUI;
using Splat;
using AndroidX.Core.View;
using Bradano.Meps.XPlat.Media.Projection;

namespace Bradano.Meps.XPlat.Media
{
    public static class Registrations
    {
        /// <summary>
        /// Set after the first successful Register, so later calls add no duplicate registrations.
        /// </summary>
        private static bool _registered;

        public static void Register(IMutableDependencyResolver container)
        {
            if (_registered)
            {
                return;
            }

            container.RegisterConstant<IProjectionConfiguration>(ProjectionConfiguration.Current);
            container.RegisterConstant(new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));

            _registered = true;
        }

        private class ActivationForViewFetcher : IActivationForViewFetcher
        {
            public int GetAffinityForView(Type view)
            {
                // Returns 10 for any type assignable to Android View and 0 otherwise, so non-view
                // types are declined.
                return typeof(View).GetTypeInfo().IsAssignableFrom(view.GetTypeInfo()) ? 10 : 0;
            }

            public IObservable<bool> GetActivationForView(IActivatableView view)
            {
                // ICanActivate is tried first, so an object that is both uses its own events.
                // Never stands for a view that reports no activation. DistinctUntilChanged drops
                // repeated values, such as an attach event after an initial true.
                return (GetActivationFor(view as ICanActivate)
                    ?? GetActivationFor(view as View)
                    ?? Observable.Never<bool>())
                    .DistinctUntilChanged();
            }

            private static IObservable<bool> GetActivationFor(ICanActivate canActivate)
            {
                return canActivate == null ? null
                    : Observable.Merge(
                        canActivate.Activated.Select(_ => true),
                        canActivate.Deactivated.Select(_ => false)
                    );
            }

            private static IObservable<bool> GetActivationFor(View view)
            {
                // StartWith emits the current attach state on subscription, so a view already in a
                // window reports true at once instead of waiting for an attach event that already
                // happened.
                return view == null ? null
                    : Observable
                        .Merge(
                            Observable
                                .FromEventPattern<View.ViewAttachedToWindowEventArgs>((_) => view.ViewAttachedToWindow += _, _ => view.ViewAttachedToWindow -= _)
                                .Select(_ => true),
                            Observable
                                .FromEventPattern<View.ViewDetachedFromWindowEventArgs>((_) => view.ViewDetachedFromWindow += _, _ => view.ViewDetachedFromWindow -= _)
                                .Select(_ => false)
                        )
                        .StartWith(ViewCompat.IsAttachedToWindow(view));
            }
        }

        /// <summary>
        /// Answers false to both mode queries.
        /// </summary>
        private class CustomModeDetector : IModeDetector
        {
            public static readonly CustomModeDetector Instance = new CustomModeDetector();

            public bool? InDesignMode()
            {
                return false;
            }

            public bool? InUnitTestRunner()
            {
                return false;
            }
        }

        static Registrations()
        {
            ModeDetector.OverrideModeDetector(CustomModeDetector.Instance);
            RxApp.DefaultExceptionHandler = RxApp.DefaultExceptionHandler;
        }
    }
}
