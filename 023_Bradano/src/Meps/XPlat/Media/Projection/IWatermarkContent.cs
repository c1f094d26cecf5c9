namespace Bradano.Meps.XPlat.Media.Projection
{
    /// <summary>
    /// Content shown as a watermark over the second screen.
    /// </summary>
    public interface IWatermarkContent
    {
    }
}
