/*
 * Dialog interactions for gatekeeper clients. Inform shows one InformDialog message and completes
 * with Unit, while Prompt shows a PromptDialog and returns the chosen PromptOption. The enums
 * below name the messages, prompts and answers, and UpdateItemType tells publications from videos.
 */
using System.Reactive;
using ReactiveUI;
using Bradano.Meps.XPlat.Core.Gatekeeper;

namespace Bradano.RenreRix.App.Interaction
{
    public interface IDialogInteractionViewModel : IGatekeeperClient
    {
       /// <summary>
       /// Handlers answer with Unit, so callers wait only for the dialog to be handled.
       /// </summary>
       Interaction<InformDialog, Unit> Inform { get; }
       Interaction<PromptDialog, PromptOption> Prompt { get; }
    }

    public enum InformDialog
    {
        NoInternet,
        RequestTimedOut,
        InstallationFailed,
        InstallationFailedInsufficientSpace,
        PublicationUnavailable,
        VerseUnavailable,
        NoMedia,
        ContentNotFound,
        LocalMediaNotFound,
        NotInCatalog,
        ServerError,
        TechnicalError,
        InvalidMp4,
        VODRVCitationHasNoVerseMarkers,
        FacilitatedBySignInterpreter,
        MeetingInSignLanguage,
        TranslatingIntoSignLanguage,
    }

    public enum PromptDialog
    {
        OfflineMode,
        StreamOverCellular,
        DownloadOverCellular,
        PubliclyReserved,
        PendingUpdate,
        AssociatedMedia,
    }

    public enum PromptOption
    {
        Cancel,
        Later,
        Continue,
        JustOnce,
        Settings,
        Yes,
    }
    
    public enum UpdateItemType
    {
        Publication,
        Video,
    }
}
