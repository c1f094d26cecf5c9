/*
 * Pairs a gesture recognizer with the action to run for it. The constructor rejects a null
 * recognizer or action, but the public setters can replace either one later.
 */
using System;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Gestures
{
    public class AttachedGestureRecognizer
    {
        public AttachedGestureRecognizer(IGestureRecognizer recognizer, Action action)
        {
            Validation.Requires.NotNull(recognizer, nameof(recognizer));
            Validation.Requires.NotNull(action, nameof(action));

            Recognizer = recognizer;
            Action = action;
        }

        public IGestureRecognizer Recognizer { get; set; }
        public Action Action { get; set; }
    }
}
