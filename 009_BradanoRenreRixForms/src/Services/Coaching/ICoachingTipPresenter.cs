/*
 * Presents a tip whose payload is a reference type, completing with a bool.
 */
using System.Threading.Tasks;

namespace Bradano.RenreRix.Forms.Services.Coaching
{
    public interface ICoachingTipPresenter
    {
        Task<bool> PresentAsync<T>(ICoachingTip<T> coachingTip) where T : class;
    }
}
