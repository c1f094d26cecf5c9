/*
 * Tracks one file's row in a sideload run. It watches a shared stream of (filename, result) pairs
 * and takes the first pair whose filename matches its own, ignoring case. That result becomes a
 * Completed or Failed State and a user-facing Message, and CompletedState emits the outcome.
 * Nothing is filtered or set until something subscribes to CompletedState. State and Message then
 * change on the given scheduler, or on the main thread scheduler when none is given.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.XPlat.IO;
using ReactiveUI;
using Bradano.RenreRix.App.Strings;
using Bradano.Meps.FilenameParsing;
using Bradano.RenreRix.Meps.JWMedia;
using System.Reactive.Concurrency;

namespace Bradano.RenreRix.App.ViewModels.Sideloading
{
    public class SideloadMediaItemViewModel : ReactiveObject
    {
        private readonly IMepsUnit _mepsUnit;

        private string _errorMessage;
        private SideloadingState _state;

        public SideloadMediaItemViewModel(
            IFile file,
            IObservable<(string filename, MediaSideloadAttemptResult result)> installationProgress,
            IMepsUnit mepsUnit,
            IScheduler overrideScheduler = null)
        {
            // file and installationProgress must not be null; mepsUnit is not checked and is read
            // only when a result needs the publication key.
            Validation.Requires.NotNull(file, nameof(file));
            Validation.Requires.NotNull(installationProgress, nameof(installationProgress));

            _mepsUnit = mepsUnit;

            Filename = file.Name;
            // The State and Message updates sit inside Select, so they run for each subscriber
            // that receives a matching pair, not once per row.
            CompletedState = installationProgress
                .ObserveOn(overrideScheduler ?? RxApp.MainThreadScheduler)
                .Where(u => u.filename.Equals(Filename, StringComparison.OrdinalIgnoreCase))
                .Take(1)
                .Select(u =>
                {
                    switch (u.result)
                    {
                        // Overwriting an earlier install counts as success, yet SetMessage still
                        // gives it an overwrite notice.
                        case MediaSideloadAttemptResult.PreviousInstallationOverwritten:
                        case MediaSideloadAttemptResult.SuccessfullySideloaded:
                            State = SideloadingState.Completed;
                            break;
                        // Every other result, such as FileCorrupt or FileFormatNotSupported, marks
                        // the row Failed.
                        default:
                            State = SideloadingState.Failed;
                            break;
                    }

                    SetMessage(u.result);

                    return State;
                });
        }

        public IObservable<SideloadingState> CompletedState { get; }

        public string Filename { get; }

        /// <summary>
        /// There is no backing field, so the Message setter raises this property's change itself.
        /// </summary>
        public bool HasMessage => !string.IsNullOrEmpty(Message);

        public string Message
        {
            get => _errorMessage;
            private set
            {
                this.RaiseAndSetIfChanged(ref _errorMessage, value);
                this.RaisePropertyChanged(nameof(HasMessage));
            }
        }

        public SideloadingState State
        {
            get => _state;
            private set => this.RaiseAndSetIfChanged(ref _state, value);
        }

        /// <summary>
        /// Results with no case here, such as SuccessfullySideloaded and FileFormatNotSupported,
        /// leave Message unchanged, so a fresh row keeps HasMessage false.
        /// </summary>
        internal void SetMessage(MediaSideloadAttemptResult result)
        {
            switch (result)
            {
                case MediaSideloadAttemptResult.FileNotValid:
                case MediaSideloadAttemptResult.NotFoundOnDisk:
                case MediaSideloadAttemptResult.FileCorrupt:
                    Message = AppResources.message_file_corrupted.Replace("{filename}", Filename);
                    break;
                case MediaSideloadAttemptResult.ItemNotKnown:
                    Message = AppResources.message_file_not_recognized;
                    break;
                case MediaSideloadAttemptResult.CorrespondingJwpubNotInstalled:
                    // If the name cannot be parsed, the publication cannot be named, so the
                    // message falls back to the not-recognized text.
                    if (FilenameParser.TryParse(Filename, out FilenameInfo filenameInfo))
                    {
                        var pubInfo = filenameInfo.ToMediaKey(_mepsUnit);
                        // Symbol-based names show the key symbol; other names show the MEPS
                        // document id, so the text names the publication the way the file does.
                        string pubIdentifier = filenameInfo.IsPubSymbolBased
                            ? pubInfo.KeySymbol
                            : pubInfo.MepsDocumentId.ToString();
                        Message = AppResources.message_file_missing_pub.Replace("{symbol}", pubIdentifier);
                    }
                    else
                    {
                        Message = AppResources.message_file_not_recognized;
                    }

                    break;
                case MediaSideloadAttemptResult.PreviousInstallationOverwritten:
                    Message = AppResources.message_sideload_overwrite.Replace("{title}", Filename);
                    break;
            }
        }
    }
}
