namespace Bradano.Meps.XPlat.Plugins;

/// <summary>
/// Which of the confirm dialog's buttons closed it.
/// </summary>
public interface IConfirmDialogResult : IDialogResult
{
}
