/*
 * Shows a coaching tip as a modal Lottie page and waits for the user to dismiss it. PresentAsync
 * accepts a payload that is either one Lottie payload or a read-only list of them; any other
 * payload returns false without raising Presented or showing anything. Otherwise it raises
 * Presented, pushes the page, waits for the view model's first acknowledgement, pops the page and
 * returns true; a failed push is logged and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommonServiceLocator;
using Bradano.Meps.XPlat.Media.Forms;
using Bradano.RenreRix.App.ViewModels.Coaching;
using Bradano.RenreRix.App.ViewModels.Library;
using Bradano.RenreRix.Forms.Extensions;
using Bradano.RenreRix.Forms.Pages.Coaching;
using Splat;
using Validation;
using Bradano.Meps.RenreRix.Userdata;
using Xamarin.Forms;

namespace Bradano.RenreRix.App.Services.Coaching
{
    public class CoachingTipPresenter : ICoachingTipPresenter, IEnableLogger
    {
        public event EventHandler Presented;

        public async Task<bool> PresentAsync<T>(ICoachingTip<T> coachingTip) where T : class
        {
            Requires.NotNull(coachingTip, nameof(coachingTip));
            var timeoutTcs = new TaskCompletionSource<bool>();
            IReadOnlyList<CoachingTipPresentationPayloadLottie> presentationPayloads = null;
            if (coachingTip.PresentationPayload is IReadOnlyList<CoachingTipPresentationPayloadLottie> payloads)
            {
                presentationPayloads = payloads;
            }
            else if (coachingTip.PresentationPayload is CoachingTipPresentationPayloadLottie payload)
            {
                // A single payload is wrapped in a one-item list so the view model always receives
                // a list.
                presentationPayloads = new List<CoachingTipPresentationPayloadLottie> { payload };
            }

            if (presentationPayloads != null)
            {
                // Listeners fill in the tip's texts before the page reads them.
                Presented?.Invoke(this, coachingTip as EventArgs ?? EventArgs.Empty);
                var viewModel = new CoachingTipLottieViewModel(presentationPayloads);
                try
                {
                    // Pushed without animation onto the current application's navigation.
                    await Application.Current.GetCurrentNavigation().PushModalAsync(new CoachingTipLottiePage { BindingContext = viewModel }, false);
                }
                catch (Exception ex)
                {
                    this.Log().Error("Error trying to display Lottie coaching tip", ex);
                    timeoutTcs.TrySetException(ex);
                    return false;
                }

                // Awaiting the observable after Take(1) resumes on its first value, so the page
                // stays up until the user acknowledges it; until then the call keeps waiting.
                await viewModel.Acknowledged.Take(1);
                // Popped without animation, matching the push.
                await Application.Current.GetCurrentNavigation().PopModalAsync(false);
                return true;
            }

            return false;
        }
    }
}
