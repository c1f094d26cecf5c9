/*
 * Turns changes to a GridItemsLayout's Span property into an observable of span values.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class ItemsLayoutExtensions
    {
        public static IObservable<int> SpanChangedEvents(this GridItemsLayout layout)
        {
            // Each subscription attaches its own PropertyChanged handler. Only "Span" changes
            // pass, the current Span is read, and repeats are dropped, so spans 2, 2, 3 emit 2
            // then 3.
            var result = Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                h => (s, e) => h(e),
                    h => layout.PropertyChanged += h,
                    h => layout.PropertyChanged -= h)
                .Where(e => e.PropertyName == "Span")
                .Select(_ => layout.Span)
                .DistinctUntilChanged();

            if (Device.RuntimePlatform == Device.iOS)
            {
                result = result.Delay(TimeSpan.FromMilliseconds(125));
            }

            return result;
        }
    }
}
