/*
 * Adapts Android's animator listener interface to C# events, raising one event for each callback
 * with the wrapped view as sender.
 */
using Android.Animation;
using Android.Views;
using Java.Lang;
using System;

namespace Bradano.RenreRix.Droid.UI.Animation
{
    /// <summary>
    /// Deriving from Java.Lang.Object lets an instance be registered with a Java Animator as its
    /// listener.
    /// </summary>
    public class AnimatorListener : Java.Lang.Object, Animator.IAnimatorListener
    {
        private readonly View _view;

        public AnimatorListener(View view)
        {
            _view = view;
        }

        public event EventHandler<AnimatorEventArgs> AnimationCancel;

        public event EventHandler<AnimatorEventArgs> AnimationEnd;

        public event EventHandler<AnimatorEventArgs> AnimationRepeat;

        public event EventHandler<AnimatorEventArgs> AnimationStart;

        public void OnAnimationCancel(Animator animation)
        {
            // Handlers receive the view passed to the constructor as sender, not the listener;
            // with no subscribers the callback does nothing.
            AnimationCancel?.Invoke(_view, new AnimatorEventArgs(animation));
        }

        public void OnAnimationEnd(Animator animation)
        {
            AnimationEnd?.Invoke(_view, new AnimatorEventArgs(animation));
        }

        public void OnAnimationRepeat(Animator animation)
        {
            AnimationRepeat?.Invoke(_view, new AnimatorEventArgs(animation));
        }

        public void OnAnimationStart(Animator animation)
        {
            AnimationStart?.Invoke(_view, new AnimatorEventArgs(animation));
        }

        /// <summary>
        /// Carries the Animator that fired the callback.
        /// </summary>
        public class AnimatorEventArgs : EventArgs
        {
            public AnimatorEventArgs(Animator animation)
            {
                Animator = animation;
            }

            public Animator Animator { get; }
        }
    }
}
