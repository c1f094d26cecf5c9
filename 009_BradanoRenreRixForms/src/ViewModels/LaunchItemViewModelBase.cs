/*
 * Base for items that show a title with an image or icon and navigate when selected. SelectCommand
 * runs the subclass's NavigateAsync. Subclasses register their subscriptions in Disposables, which
 * may be shared with the caller.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.ImageLoading;
using Xamarin.Forms;
using FFCacheType = FFImageLoading.Cache.CacheType;

namespace Bradano.RenreRix.Forms.ViewModels
{
    public abstract class LaunchItemViewModelBase : ReactiveObject, ILaunchItemViewModel, IImageLoadable
    {
        protected LaunchItemViewModelBase(CompositeDisposable disposables = null)
        {
            Disposables = disposables ?? new CompositeDisposable();

            SelectCommand = ReactiveCommand.CreateFromTask(NavigateAsync);
        }

        [Reactive]
        public string Title
        {
            get;
            set;
        }

        [Reactive]
        public ImageSource ImageSource
        {
            get;
            set;
        }

        /// <summary>
        /// Tells FFImageLoading to use both its memory and disk caches for these images.
        /// </summary>
        public FFCacheType CacheType => FFCacheType.All;

        public bool ImageIsVisible
        {
            get;
            set;
        }

        public string IconPath
        {
            get;
            set;
        }

        /// <summary>
        /// An icon shows whenever IconPath is non-null.
        /// </summary>
        public bool IconIsVisible => IconPath != null;

        public ReactiveCommand<Unit, Unit> SelectCommand
        {
            get;
        }

        protected CompositeDisposable Disposables
        {
            get;
        }

        protected abstract Task NavigateAsync();
    }
}
