/*
 * A three-button dialog that also carries per-platform settings keyed by platform type, through
 * IPlatformSpecific.
 */
using Bradano.Meps.XPlat.Plugins.Platform;

namespace Bradano.Meps.XPlat.Plugins;

public interface IConfirmDialog : IDialog, IPlatformSpecific<IConfirmDialog>
{
	IDialogButton AcceptButton { get; }
	
	IDialogButton SecondaryButton { get; }
	
	IDialogButton CancelButton { get; }
}
