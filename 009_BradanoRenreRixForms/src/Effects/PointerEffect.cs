using System.ComponentModel;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Effects
{
    /// <summary>
    /// Intended to wrap the operating system hover events, making a view's information available from the bound view model's property value.
    /// </summary>
    public sealed class PointerEffect : RoutingEffect, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for HasPointerFocus, which starts as false.
        /// </summary>
        private bool _hasPointerFocus;

        public PointerEffect() : base("RenreRix.PointerEffect")
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool HasPointerFocus
        {
            get
            {
                return _hasPointerFocus;
            }
            set
            {
                // Raise PropertyChanged only when the value really changes, so repeated reports of
                // the same hover state do not refresh bindings.
                if (_hasPointerFocus != value)
                {
                    _hasPointerFocus = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasPointerFocus)));
                }
            }
        }
    }
}
