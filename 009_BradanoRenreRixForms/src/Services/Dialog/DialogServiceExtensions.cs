/*
 * Dismissal signalling through one static subject that ignores the service instance, so all
 * services and subscribers in the process share the same stream.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using Xamarin.Forms;
using Validation;

namespace Bradano.RenreRix.Forms.Services.Dialog
{
    public static class DialogServiceExtensions
    {
        /// <summary>
        /// A plain Subject keeps no replay, so subscribers see only dismissals fired after they
        /// subscribe.
        /// </summary>
        private static readonly ISubject<Unit> DismissedSubject = new Subject<Unit>();

        public static IObservable<Unit> GetDismissedObservable(this IDialogService dialogService)
        {
            return DismissedSubject.AsObservable();
        }

        public static void FireDismissed(this IDialogService dialogService)
        {
            DismissedSubject.OnNext(Unit.Default);
        }
    }
}
