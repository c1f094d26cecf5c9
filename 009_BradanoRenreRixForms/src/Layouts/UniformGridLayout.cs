/*
 * Binds the adaptive grid layout to the uniform grid controller.
 */
namespace Bradano.RenreRix.Forms.Layouts
{
    public class UniformGridLayout : AdaptiveGridLayout
    {
        public UniformGridLayout() : base(new UniformGridController())
        { }
    }
}
