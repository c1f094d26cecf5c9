using Bradano.Meps.XPlat.Media.Forms;
using Xamarin.Forms;

// The media controls' fast renderers: Xamarin.Forms makes them for the controls on the pages shown.
[assembly: ExportRenderer(typeof(Player), typeof(PlayerFastRenderer))]
[assembly: ExportRenderer(typeof(Trimmer), typeof(TrimmerFastRenderer))]
[assembly: ExportRenderer(typeof(Viewer), typeof(ViewerFastRenderer))]
