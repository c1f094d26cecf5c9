/*
 * A login dialog's outcome: the shared result fields plus both entered values.
 */
namespace Bradano.Meps.XPlat.Plugins;

public interface ILoginDialogResult : IDialogResult
{
	string Login { get; }
	
	string Password { get; }
}
