/*
 * Subclasses the Lottie animation view and adds nothing beyond a parameterless constructor.
 */
namespace Bradano.RenreRix.Forms.Controls
{
    public class AnimationView : Lottie.Forms.AnimationView
    {
        public AnimationView() : base()
        {
        }
    }
}
