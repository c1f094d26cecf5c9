namespace Bradano.RenreRix.App.Interaction
{
    /// <summary>
    /// An inform dialog with the title of the screen or item that raised it.
    /// </summary>
    public sealed class InformDialogArgs
    {
        public InformDialogArgs(InformDialog dialog, string title)
        {
            Dialog = dialog;
            Title = title;
        }

        public InformDialog Dialog { get; }

        public string Title { get; }
    }

    /// <summary>
    /// A prompt with the title of the screen or item that raised it.
    /// </summary>
    public sealed class PromptDialogArgs
    {
        public PromptDialogArgs(PromptDialog dialog, string title)
        {
            Dialog = dialog;
            Title = title;
        }

        public PromptDialog Dialog { get; }

        public string Title { get; }
    }
}
