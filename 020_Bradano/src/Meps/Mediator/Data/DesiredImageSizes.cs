namespace Bradano.Meps.Mediator.Data
{
    /// <summary>
    /// The image sizes the screen wants for square, wide and extra-wide images.
    /// </summary>
    internal sealed class DesiredImageSizes
    {
        internal DesiredImageSizes(ImageSizes.Size sqrSize, ImageSizes.Size lsrSize, ImageSizes.Size pnrSize)
        {
            SqrSize = sqrSize;
            LsrSize = lsrSize;
            PnrSize = pnrSize;
        }

        internal ImageSizes.Size SqrSize { get; }

        internal ImageSizes.Size LsrSize { get; }

        internal ImageSizes.Size PnrSize { get; }
    }
}
