namespace Bradano.Meps.XPlat.Media.Models
{
    /// <summary>
    /// Default values for viewer models.
    /// </summary>
    public class ViewerDefaults
    {
        // Settings:

        /// <summary>
        /// Default minimum zoom value; defaults to <code>1.0</code>.
        /// </summary>
        public const double MinimumZoom = 1.0;

        /// <summary>
        /// Default maximum zoom value; defaults to <code>3.0</code>.
        /// </summary>
        public const double MaximumZoom = 3.0;

        /// <summary>
        /// Default zoom value when no zoom state is active; defaults to <code>1.0</code>.
        /// </summary>
        public const double Zoom = 1.0;
    }
}
