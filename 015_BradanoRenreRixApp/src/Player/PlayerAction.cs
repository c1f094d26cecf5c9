namespace Bradano.RenreRix.App.Player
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
        LoadReload,
        SwitchSources,
        ShowControls,
        EnterSelectionMode,
        ExitSelectionMode,
        EndMedia,
    }

    /// <summary>
    /// What the player view reports back to the view model.
    /// </summary>
    public enum PlayerEvent
    {
        ReverseRequest,
        ForwardRequest,
        PlaylistPreviousVideoRequest,
        PlaylistNextVideoRequest,
        PreviousMarker,
        NextMarker,
        PlaybackEnded,
        MediaPaused,
    }

    /// <summary>
    /// How a playlist plays through its items: Default follows each item's end action, Shuffle and
    /// Loop always go on to the next item, RepeatOne repeats none of them.
    /// </summary>
    public enum PlayMode
    {
        Default,
        Shuffle,
        Loop,
        RepeatOne,
    }
}
