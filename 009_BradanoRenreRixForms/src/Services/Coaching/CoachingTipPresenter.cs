/*
 * Shows a coaching tip as a modal page when its payload is one
 * CoachingTipPresentationPayloadLottie or a read-only list of them, and reports whether the user
 * acknowledged it. A view model and page are built, and the page is pushed without animation. The
 * method then waits for the view model's first Acknowledged signal before popping the page. Any
 * other payload type returns false without showing anything.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Splat;
using Validation;
using Xamarin.Forms;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.ViewModels.Coaching;
using Bradano.RenreRix.Forms.Pages.Coaching;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public class CoachingTipPresenter : ICoachingTipPresenter, IEnableLogger
    {
        public async Task<bool> PresentAsync<T>(ICoachingTip<T> coachingTip)
            where T : class
        {
            coachingTip.RequiresNotNull(nameof(coachingTip));

            var taskCompletionSource =
               new TaskCompletionSource<bool>();

            // The as cast yields null both for a single payload and for an unsupported type, so
            // the check below tells these two cases apart.
            var lotties = coachingTip.PresentationPayload as
                IReadOnlyList<CoachingTipPresentationPayloadLottie>;

            // allow a single supported
            // presentation payload to be
            // given instead of a list of payloads
            // by coercing it to a 1-element list if
            // that is the case...
            if (lotties == null &&
                coachingTip.PresentationPayload is
                       CoachingTipPresentationPayloadLottie lottie)
            {
                lotties = new List<CoachingTipPresentationPayloadLottie>
                {
                    lottie
                };
            }

            if (lotties != null)
            {
                var viewModel = new CoachingTipLottieViewModel(lotties);

                try
                {
                    var page = new CoachingTipLottiePage
                    {
                        BindingContext = viewModel
                    };

                    await Xamarin.Forms.Application.Current.GetCurrentNavigation()
                        .PushModalAsync(page, animated: false);
                }
                catch (Exception ex)
                {
                    // The failure is logged and turned into a false result, so the returned task
                    // completes normally rather than faulting.
                    this.Log().Error("Error trying to display Lottie coaching tip", ex);

                    taskCompletionSource.TrySetException(ex);

                    return false;
                }

                // Take(1) makes the await finish on the first acknowledgement, and the modal page
                // stays up until then.
                await viewModel.Acknowledged.Take(1);

                await Xamarin.Forms.Application.Current.GetCurrentNavigation().PopModalAsync(animated: false);
                
                // With true returned, the coordinator records acknowledgement unless the tip has
                // ReplayOnDemand set.
                return true;
            }

            // no presentation logic was present
            return false;
        }
    }
}
