/*
 * Turns raw touch events on one view into a stream of Gesture values. The constructor registers
 * itself as the view's touch listener, and each MotionEvent goes to HybridGestureDetector. That
 * detector feeds both an Android GestureDetector, which drives the single-touch listener, and the
 * hand-written multi-touch listener. Both listeners only queue what they recognise. When the last
 * finger lifts, queued two-finger taps are sent and queued single-touch gestures are discarded; if
 * there are none, the single-touch gestures are sent. Listener events are mapped to Gesture values
 * on Events, and those subscriptions end when the passed CompositeDisposable is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Content;
using Android.Views;

namespace Bradano.Meps.XPlat.Media.Interaction
{
    internal class GestureRecognizer : Java.Lang.Object, View.IOnTouchListener
    {
        public GestureRecognizer(View view, CompositeDisposable disposable)
        {
            view.SetOnTouchListener(this);
            _eventsSubject = new Subject<Gesture>();
            // Events exposes the subject only as an observable, so subscribers cannot push
            // gestures themselves. Subscribers see only gestures raised after they subscribe.
            Events = _eventsSubject.AsObservable();

            // Single touch gestures.
            _singleTouchListener = new SingleTouchGestureListener();
            Observable
                .FromEventPattern<TapGestureEventArgs>(h => _singleTouchListener.Tapped += h, h => _singleTouchListener.Tapped -= h)
                .Subscribe(e => _eventsSubject.OnNext(Gesture.TapOneFinger))
                .DisposeWith(disposable);

            // Swipes are not forwarded directly: OnSwipe first checks their distance and direction
            // and may drop them.
            Observable
                .FromEventPattern<SwipeGestureEventArgs>(h => _singleTouchListener.Swiped += h, h => _singleTouchListener.Swiped -= h)
                .Subscribe(e => OnSwipe(e.EventArgs))
                .DisposeWith(disposable);

            // Multi-touch gestures.
            _multiTouchListener = new MultiTouchGestureListener();
            Observable
                .FromEventPattern<TapGestureEventArgs>(h => _multiTouchListener.TwoFingerTapped += h, h => _multiTouchListener.TwoFingerTapped -= h)
                .Subscribe(e => _eventsSubject.OnNext(Gesture.TapTwoFingers))
                .DisposeWith(disposable);

            // Gesture detector handling both single and multitouch gestures.
            _gestureDetector = new HybridGestureDetector(view.Context, _singleTouchListener, _multiTouchListener);
        }

        public IObservable<Gesture> Events { get; }

        /// <summary>
        /// Returning true consumes every touch on the view, so the view's own touch handling does
        /// not receive it. A zero Handle means the detector's Java peer is gone, and the event is
        /// then left unconsumed.
        /// </summary>
        public bool OnTouch(View view, MotionEvent e)
        {
            if (_gestureDetector?.Handle == IntPtr.Zero)
            {
                return false;
            }

            _gestureDetector.OnTouchEvent(e);
            return true;
        }

        /// <summary>
        /// The deltas use raw screen coordinates. A finger moving from RawX 300 to 120 gives x =
        /// -180, which is a left swipe if the vertical movement is smaller.
        /// </summary>
        private void OnSwipe(SwipeGestureEventArgs e)
        {
            var x = e.End.RawX - e.Start.RawX;
            var y = e.End.RawY - e.Start.RawY;

            if (Gestures.TryDetectSwipeGesture(x, y, out var gesture))
            {
                _eventsSubject.OnNext(gesture.Value);
            }
        }

        private readonly ISubject<Gesture> _eventsSubject;

        private readonly SingleTouchGestureListener _singleTouchListener;
        private readonly MultiTouchGestureListener _multiTouchListener;
        private readonly HybridGestureDetector _gestureDetector;

        private class HybridGestureDetector : GestureDetector
        {
            public HybridGestureDetector(
                Context context,
                SingleTouchGestureListener singleTouchListener,
                MultiTouchGestureListener multiTouchListener)
                : base(context, singleTouchListener)
            {
                _singleTouchListener = singleTouchListener;
                _multiTouchListener = multiTouchListener;
            }

            /// <summary>
            /// The base call must come first, because GestureDetector reports single taps and
            /// flings while it processes Up, and those must be queued before the flush below.
            /// </summary>
            public override bool OnTouchEvent(MotionEvent ev)
            {
                base.OnTouchEvent(ev);

                // For multitouch recognizition the GestureDetector class can not be used.
                _multiTouchListener.OnTouchEvent(ev);

                // Queued gestures are only send when no fingers are touching the screen anymore. Otherwise gestures could
                // be send mistakenly (i.e. a single tap would be send when a two-finger tap was intended).

                if (ev.ActionMasked == MotionEventActions.Up)
                {
                    // A two-finger tap also ends with an Up that GestureDetector may read as a
                    // single tap. Clearing the single-touch queue stops that tap from firing as
                    // well.
                    if (_multiTouchListener.HasQueuedGestures)
                    {
                        // Send queued multi-touch gestures and clear queued single-touch gestures.
                        _multiTouchListener.SendQueuedGestures();
                        _singleTouchListener.ClearQueuedGestures();
                    }
                    else
                    {
                        // Send queued single-touch gestures.
                        _singleTouchListener.SendQueuedGestures();
                    }
                }

                return true;
            }

            private readonly SingleTouchGestureListener _singleTouchListener;
            private readonly MultiTouchGestureListener _multiTouchListener;
        }

        /// <summary>
        /// Queues the gestures GestureDetector reports instead of raising them at once, so
        /// HybridGestureDetector can decide at finger-up whether they are sent or dropped.
        /// </summary>
        private class SingleTouchGestureListener : GestureDetector.SimpleOnGestureListener, IQueueableGestureListener
        {
            public override bool OnSingleTapUp(MotionEvent e)
            {
                _queuedGestures.Enqueue((GestureType.Tapped, new TapGestureEventArgs(1)));
                return true;
            }

            /// <summary>
            /// A long press is reported while the finger is still down, but like the other gestures
            /// it is sent only after the final Up.
            /// </summary>
            public override void OnLongPress(MotionEvent e)
            {
                base.OnLongPress(e);
                _queuedGestures.Enqueue((GestureType.LongPressed, new EventArgs()));
            }

            /// <summary>
            /// Both MotionEvents are kept so that OnSwipe can measure the swipe from their raw
            /// positions. The velocities are ignored.
            /// </summary>
            public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                _queuedGestures.Enqueue((GestureType.Swiped, new SwipeGestureEventArgs(e1, e2)));
                return true;
            }

            public void SendQueuedGestures()
            {
                // Drains the queue in order, so subscribers receive gestures in the sequence they
                // were detected, and each gesture is sent once.
                while (!_queuedGestures.IsEmpty)
                {
                    _queuedGestures.TryDequeue(out var gesture);
                    switch (gesture.type)
                    {
                        case GestureType.Tapped: Tapped?.Invoke(this, gesture.args as TapGestureEventArgs); break;
                        case GestureType.LongPressed: LongPressed?.Invoke(this, gesture.args); break;
                        case GestureType.Swiped: Swiped?.Invoke(this, gesture.args as SwipeGestureEventArgs); break;
                    }
                }
            }

            public void ClearQueuedGestures()
            {
                _queuedGestures.Clear();
            }

            public bool HasQueuedGestures => !_queuedGestures.IsEmpty;

            public event EventHandler<TapGestureEventArgs> Tapped;
            public event EventHandler<EventArgs> LongPressed;
            public event EventHandler<SwipeGestureEventArgs> Swiped;

            private enum GestureType
            {
                Tapped, LongPressed, Swiped
            }

            private readonly ConcurrentQueue<(GestureType type, EventArgs args)> _queuedGestures
                = new ConcurrentQueue<(GestureType, EventArgs)>();
        }

        /// <summary>
        /// Recognises two-finger taps by hand: each PointerUp, meaning a finger lifts while another
        /// stays down, queues one tap. A three-finger touch therefore queues two taps, and any
        /// two-finger movement counts as a tap when a finger lifts.
        /// </summary>
        private class MultiTouchGestureListener : IQueueableGestureListener
        {
            public bool OnTouchEvent(MotionEvent ev)
            {
                if (ev.ActionMasked == MotionEventActions.PointerUp)
                {
                    _queuedGestures.Enqueue(new TapGestureEventArgs(2));
                }

                return true;
            }

            public void SendQueuedGestures()
            {
                while (!_queuedGestures.IsEmpty)
                {
                    _queuedGestures.TryDequeue(out var gesture);
                    TwoFingerTapped?.Invoke(this, gesture);
                }
            }

            public void ClearQueuedGestures()
            {
                _queuedGestures.Clear();
            }

            public bool HasQueuedGestures => !_queuedGestures.IsEmpty;

            public event EventHandler<TapGestureEventArgs> TwoFingerTapped;

            private readonly ConcurrentQueue<TapGestureEventArgs> _queuedGestures
                = new ConcurrentQueue<TapGestureEventArgs>();
        }

        private class TapGestureEventArgs : EventArgs
        {
            public TapGestureEventArgs(int numberOfTouches)
            {
                NumberOfTouches = numberOfTouches;
            }

            public int NumberOfTouches { get; }
        }

        private class SwipeGestureEventArgs : EventArgs
        {
            public SwipeGestureEventArgs(MotionEvent e1, MotionEvent e2)
            {
                Start = e1;
                End = e2;
            }

            public MotionEvent Start { get; }
            public MotionEvent End { get; }
        }

        /// <summary>
        /// The queue-and-flush contract both listeners implement: check for pending gestures, raise
        /// them in order, or drop them.
        /// </summary>
        private interface IQueueableGestureListener
        {
            bool HasQueuedGestures { get; }
            void SendQueuedGestures();
            void ClearQueuedGestures();
        }
    }
}
