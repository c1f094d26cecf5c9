/*
 * Disposable, change-notifying view model with a loading flag and an async load attempt.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Bradano.RenreRix.App
{
    public interface IAsyncViewModel : IDisposable, INotifyPropertyChanged
    {
        bool IsLoading { get; }
        Task TryLoadingAsync();
    }
}
