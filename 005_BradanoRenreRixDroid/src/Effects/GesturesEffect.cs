/*
 * A touch listener on the native control turns raw touches into the Forms element's tap and
 * long-press gestures. Down schedules one delayed callback per long-press recognizer. Move cancels
 * every pending callback once the finger strays too far. Up cancels what is left and fires the
 * taps unless a long press already ran. The three fields carry this state from one touch event to
 * the next and are reset on each Down, Up or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Bradano.RenreRix.Forms.Gestures;
using TapGestureRecognizer = Bradano.RenreRix.Forms.Gestures.TapGestureRecognizer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("RenreRix")]
[assembly: ExportEffect(typeof(Bradano.RenreRix.Droid.Effects.GesturesEffect), "GesturesEffect")]

namespace Bradano.RenreRix.Droid.Effects
{
    /// <summary>
    /// The Android side of the Forms GesturesEffect: a touch on the view invokes the view's gestures.
    /// A long press fires once the finger has stayed down for its MinimumPressDuration without moving
    /// further than its AllowableMovement; a touch lifted before any long press fired is a tap.
    /// </summary>
    public class GesturesEffect : PlatformEffect, Android.Views.View.IOnTouchListener
    {
        /// <summary>
        /// Holds the scheduled callbacks so CancelPresses can remove them from the control by the
        /// same Action instance.
        /// </summary>
        private readonly List<Action> _pendingPresses = new List<Action>();
        /// <summary>
        /// Raw screen position of the current Down; null means no touch is in progress, so Move and
        /// Up fall through to the default case.
        /// </summary>
        private (float X, float Y)? _down;
        /// <summary>
        /// Set when any long press fired during this touch, and checked on Up to suppress the taps.
        /// </summary>
        private bool _pressed;

        protected override void OnAttached() => Control.SetOnTouchListener(this);

        protected override void OnDetached()
        {
            CancelPresses();
            Control.SetOnTouchListener(null);
        }

        public bool OnTouch(Android.Views.View v, MotionEvent e)
        {
            var view = (Xamarin.Forms.View)Element;
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    _down = (e.RawX, e.RawY);
                    _pressed = false;
                    foreach (var press in view.GestureRecognizers.OfType<LongPressGestureRecognizer>())
                    {
                        // Declared before it is assigned so the lambda can remove its own instance
                        // from the pending list.
                        Action fire = null;
                        fire = () =>
                        {
                            _pendingPresses.Remove(fire);
                            _pressed = true;
                            press.Invoke(view);
                        };
                        _pendingPresses.Add(fire);
                        // The duration is passed to PostDelayed, which counts in milliseconds.
                        v.PostDelayed(fire, press.MinimumPressDuration);
                    }

                    // Returning true claims the touch, so the later Move and Up events come to
                    // this listener.
                    return true;
                case MotionEventActions.Move when _down.HasValue:
                    // Pixels moved, against the allowed movement in device-independent pixels.
                    var moved = Math.Max(Math.Abs(e.RawX - _down.Value.X), Math.Abs(e.RawY - _down.Value.Y)) / v.Context.Resources.DisplayMetrics.Density;
                    // With density 2, a move of 30 px across and 10 px down counts as 15; if any
                    // recognizer allows only 10, all pending presses are cancelled, not just that
                    // recognizer's.
                    if (view.GestureRecognizers.OfType<LongPressGestureRecognizer>().Any(press => moved > press.AllowableMovement))
                    {
                        CancelPresses();
                    }

                    return true;
                case MotionEventActions.Up when _down.HasValue:
                    CancelPresses();
                    _down = null;
                    if (!_pressed)
                    {
                        // The list is copied first so a handler that changes GestureRecognizers
                        // does not break the loop.
                        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        {
                            tap.Invoke(view);
                        }
                    }

                    return true;
                case MotionEventActions.Cancel:
                    CancelPresses();
                    _down = null;
                    return true;
                default:
                    return false;
            }
        }

        private void CancelPresses()
        {
            // The list is copied before the loop, and cleared afterwards in one step.
            foreach (var press in _pendingPresses.ToList())
            {
                Control.RemoveCallbacks(press);
            }

            _pendingPresses.Clear();
        }
    }
}
