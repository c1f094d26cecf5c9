/*
 * A titled, read-only list of the options offered for one setting.
 */
using System.Collections.Generic;

namespace Bradano.RenreRix.Forms.ViewModels.Settings
{
    public interface ISettingSelectorViewModel
    {
        string Title { get; }
        IReadOnlyList<ISettingOptionViewModel> Options { get; }
    }
}
