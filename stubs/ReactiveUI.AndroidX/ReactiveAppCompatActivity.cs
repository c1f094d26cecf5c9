// Stand-in for ReactiveUI.AndroidX ReactiveAppCompatActivity<TViewModel>: an AppCompatActivity that
// is a reactive view of its view model, so bindings follow ViewModel changes.
using System.ComponentModel;
using AndroidX.AppCompat.App;

namespace ReactiveUI.AndroidX
{
    /// <summary>
    /// Unlike ReactiveUI's class, this stub has no ICanActivate, OnResume or OnPause hooks, so
    /// WhenActivated gets no activation.
    /// </summary>
    public class ReactiveAppCompatActivity<TViewModel> : AppCompatActivity, IViewFor<TViewModel>, IReactiveObject
        where TViewModel : class
    {
        private TViewModel _viewModel;

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        public TViewModel ViewModel
        {
            get => _viewModel;
            set => this.RaiseAndSetIfChanged(ref _viewModel, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        void IReactiveObject.RaisePropertyChanging(PropertyChangingEventArgs args) => PropertyChanging?.Invoke(this, args);

        void IReactiveObject.RaisePropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);
    }
}
