using System;

namespace Bradano.RenreRix.App.Library
{
    /// <summary>
    /// A link the view offers to the platform share sheet.
    /// </summary>
    public interface IShareLinkViewModel
    {
        string Title { get; }
        Uri LinkUri { get; }
    }
}
