// Stand-in for Lottie.Forms AnimationView, written from this app's callers and XAML. It draws
// nothing; it keeps the animation settings and whether the animation is playing.
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(string), typeof(AnimationView), null, propertyChanged: OnPlaybackChanged);

        public static readonly BindableProperty LoopProperty =
            BindableProperty.Create(nameof(Loop), typeof(bool), typeof(AnimationView), false);

        public static readonly BindableProperty AutoPlayProperty =
            BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), false, propertyChanged: OnPlaybackChanged);

        /// <summary>Path or name of the animation's JSON file.</summary>
        public string Animation
        {
            get => (string)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public bool Loop
        {
            get => (bool)GetValue(LoopProperty);
            set => SetValue(LoopProperty, value);
        }

        /// <summary>Whether the animation starts as soon as it is set.</summary>
        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        /// <summary>True while an animation is set and auto-played.</summary>
        public bool IsPlaying { get; private set; }

        private static void OnPlaybackChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (AnimationView)bindable;
            var playing = view.AutoPlay && !string.IsNullOrEmpty(view.Animation);
            if (playing != view.IsPlaying)
            {
                view.IsPlaying = playing;
                view.OnPropertyChanged(nameof(IsPlaying));
            }
        }
    }
}
