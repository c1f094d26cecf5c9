using System;

namespace Bradano.RenreRix.Forms.Pages
{
    /// <summary>
    /// How a page wants the system bars around it shown; the platform reads them from the
    /// attached PageProperties.PageFlags property.
    /// </summary>
    [Flags]
    public enum PageFlags
    {
        Default = 0,
        NavigationBarOverlaid = 1 << 0,
        NavigationBarTransparent = 1 << 1,
        NavigationBarHidden = 1 << 2,
        TabBarOverlaid = 1 << 3,
        TabBarTransparent = 1 << 4,
        TabBarHidden = 1 << 5,
        StatusBarHidden = 1 << 6,
        SystemUiHidden = 1 << 7,
        KeepScreenOn = 1 << 8,
    }
}
