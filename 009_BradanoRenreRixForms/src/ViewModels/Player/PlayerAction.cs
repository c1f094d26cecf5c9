namespace Bradano.RenreRix.Forms.ViewModels.Player
{
    /// <summary>
    /// Commands pushed from the view model to the player control through PlayerActions.
    /// </summary>
    public enum PlayerAction
    {
        Play,
        Pause,
        Load,
        Reload,
        SystemUiVisible,
        SystemUiHidden,
        ResetControls,
        Exit,
    }
}
