namespace Bradano.Meps.XPlat.Core.FileBrokerage
{
    /// <summary>
    /// Ids of this part's layouts (Resources/layout) and of the views in them, as aapt numbers them.
    /// </summary>
    public partial class Resource
    {
        public static class Layout
        {
            public const int file_picker_activity = 0x7f0b0021;
            public const int imported_files_activity = 0x7f0b0022;
        }

        public static class Id
        {
            public const int heading = 0x7f080211;
            public const int message = 0x7f080212;
            public const int progressBar = 0x7f080213;
            public const int dismissButton = 0x7f080214;
        }
    }
}
