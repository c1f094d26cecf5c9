/*
 * Lets lambdas serve as an Android Animator.IAnimatorListener. Each of the four animator callbacks
 * forwards the animation to the matching delegate given at construction, with this listener passed
 * as the sender.
 */
using System;
using Android.Animation;
using Android.Graphics;
using Android.Runtime;
using AndroidX.Core.Graphics;

namespace Bradano.Meps.XPlat.Media.Listeners
{
    internal class AnimatorListenerCallback : Java.Lang.Object, Animator.IAnimatorListener
    {
        private readonly Action<Animator.IAnimatorListener, Animator> _onAnimationStart;

        private readonly Action<Animator.IAnimatorListener, Animator> _onAnimationEnd;

        private readonly Action<Animator.IAnimatorListener, Animator> _onAnimationCancel;

        private readonly Action<Animator.IAnimatorListener, Animator> _onAnimationRepeat;

        /// <summary>
        /// One shared empty handler stands in for any callback left null, so the four On* methods
        /// can call their delegate without a null check.
        /// </summary>
        private readonly Action<Animator.IAnimatorListener, Animator> _noOpAction = (sender, animation) => { };

        public AnimatorListenerCallback(
            Action<Animator.IAnimatorListener, Animator> onAnimationStart = default,
            Action<Animator.IAnimatorListener, Animator> onAnimationEnd = default,
            Action<Animator.IAnimatorListener, Animator> onAnimationCancel = default,
            Action<Animator.IAnimatorListener, Animator> onAnimationRepeat = default)
        {
            _onAnimationStart = onAnimationStart ?? _noOpAction;
            _onAnimationEnd = onAnimationEnd ?? _noOpAction;
            _onAnimationCancel = onAnimationCancel ?? _noOpAction;
            _onAnimationRepeat = onAnimationRepeat ?? _noOpAction;
        }
        
        public void OnAnimationStart(Animator animation)
        {
            // Passing this as the sender lets a handler identify this listener or detach it from
            // the animator.
            _onAnimationStart(this, animation);
        }

        public void OnAnimationEnd(Animator animation)
        {
            _onAnimationEnd(this, animation);
        }

        public void OnAnimationCancel(Animator animation)
        {
            _onAnimationCancel(this, animation);
        }

        public void OnAnimationRepeat(Animator animation)
        {
            _onAnimationRepeat(this, animation);
        }
    }
}
