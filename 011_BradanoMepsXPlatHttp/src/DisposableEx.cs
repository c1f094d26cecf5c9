/*
 * Adds DisposeWith, which registers a disposable with a CompositeDisposable and returns the same
 * instance for chaining.
 */
using System;
using System.Reactive.Disposables;

namespace Bradano.Meps.XPlat.Http
{
    internal static class DisposableEx
    {
        public static IDisposable DisposeWith(
            this IDisposable disposable,
            CompositeDisposable compositeDisposable)
        {
            compositeDisposable.Add(disposable);

            return disposable;
        }
    }
}
