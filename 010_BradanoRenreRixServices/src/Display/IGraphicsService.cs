namespace Bradano.RenreRix.Services.Display
{
    /// <summary>
    /// Lets callers convert logical sizes to physical pixels.
    /// </summary>
    public interface IGraphicsService
    {
        /// <summary>
        /// Gets the multiplication factor that you must apply to logical lengths in order
        /// to calculate the equivalent lengths in physical pixels.
        /// </summary>
        float PixelScale { get; }
    }
}
