using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using Validation;
using Bradano.RenreRix.Core.IO;
using Bradano.RenreRix.App.Strings;
using Bradano.RenreRix.Meps.Unit;
using Bradano.RenreRix.Services.Meps.JWMedia;
using Bradano.Meps.FilenameParsing;
using static Bradano.RenreRix.Services.Meps.JWMedia.MediaSideloadAttemptResult;

using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.ViewModels.Sideloading
{
    /// <summary>
    /// Defines an object as a view model that describes the state of an item
    /// that is processed as part of sideloading.
    /// </summary>
    public class SideloadMediaItemViewModel : ReactiveUI.ReactiveObject
    {
        private readonly IMepsUnit _mepsUnit;

        private string _errorMessage;
        private SideloadingState _state;
        
        /// <summary>
        /// Initializes a new item to represent an item being side-loaded.
        /// </summary>
        public SideloadMediaItemViewModel(
            IFile file,
            IObservable<MediaSideload> installationProgress,
            IMepsUnit mepsUnit,
            IScheduler overrideScheduler = null)
        {
            // The sideloader observable is shared by every item, so each item filters it down to
            // its own file.
            Requires.NotNull(file, nameof(file));
            Requires.NotNull(installationProgress, nameof(installationProgress));

            _mepsUnit = mepsUnit;

            Filename = file.Name;
            // Updates are matched by filename ignoring case, and only the first match counts, so
            // the sequence yields at most one state and then completes. The state change runs on
            // the given scheduler or the UI thread.
            CompletedState = installationProgress.ObserveOn(overrideScheduler ?? ReactiveUI.RxApp.MainThreadScheduler)
                                                 .Where(u => u.Filename.Equals(file.Name, StringComparison.OrdinalIgnoreCase))
                                                 .Take(1)
                                                 .Select(u =>
                                                 {
                                                     // Only a new or overwritten file counts as
                                                     // completed; every other result, including unknown
                                                     // future values, is treated as failed.
                                                     switch (u.MediaSideloadAttemptResult)
                                                     {
                                                         case OverwroteOldFile:
                                                         case Success:
                                                             State = SideloadingState.Completed;
                                                             break;
                                                         case FileMissingJwPub:
                                                         case FileCorrupted:
                                                         case NotSupported:
                                                         case UnrecognizedFilename:
                                                         case Failure:
                                                         default:
                                                             State = SideloadingState.Failed;
                                                             break;
                                                     }

                                                     // The message is set after State so the list shows
                                                     // the final state together with its explanation.
                                                     SetMessage(u.MediaSideloadAttemptResult);

                                                     return State;
                                                 });
        }

        /// <summary>
        /// Gets an observable on the completed state resulting from the
        /// sideloading attempt. Once this observable has completed, this view
        /// model can be released.
        /// </summary>
        /// <value>The completed state.</value>
        public IObservable<SideloadingState> CompletedState { get; }

        /// <summary>
        /// Gets the filename of the file being sideloaded.
        /// </summary>
        /// <value>The filename.</value>
        public string Filename { get; }

        /// <summary>
        /// Gets a value indicating if there is a message stored
        /// as a result of the sideloading attempt.
        /// </summary>
        /// <value><c>true</c> if it has a message; otherwise, <c>false</c>.</value>
        public bool HasMessage => !string.IsNullOrEmpty(Message);

        /// <summary>
        /// Gets the message stored as a result of the sideloading attempt,
        /// such as an error message or a message for overwriting old files.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return _errorMessage; }
            private set
            {
                // HasMessage is derived from Message, so its change must be raised by hand
                // alongside.
                this.RaiseAndSetIfChanged(ref _errorMessage, value);
                this.RaisePropertyChanged(nameof(this.HasMessage));
            }
        }

        /// <summary>
        /// Gets the processing state of the item.
        /// </summary>
        /// <value>The state.</value>
        public SideloadingState State
        {
            get { return _state; }
            private set { this.RaiseAndSetIfChanged(ref _state, value); }
        }

        /// <summary>
        /// Results without a case here leave Message unchanged, so success and failure produce no
        /// message.
        /// </summary>
        internal void SetMessage(MediaSideloadAttemptResult result)
        {
            switch (result)
            {
                case FileCorrupted:
                case FileMissingMeps:
                case NotSupported:
                    Message = AppResources.message_file_corrupted.Replace("{filename}", Filename);
                    break;
                case UnrecognizedFilename:
                    Message = AppResources.message_file_not_recognized;
                    break;
                case FileMissingJwPub:
                    // If the filename cannot be parsed, the missing-publication text cannot name
                    // the symbol, so the generic not-recognized text is shown instead.
                    if (FilenameParser.TryParse(Filename, out FilenameInfo filenameInfo))
                    {
                        var mediaKey = filenameInfo.ToMediaKey(_mepsUnit);
                        // Symbol-based names show the key symbol; others show the document id as a
                        // number.
                        var documentId = filenameInfo.IsPubSymbolBased ? mediaKey.KeySymbol : mediaKey.MepsDocumentId.ToString();
                        Message = AppResources.message_file_missing_pub.Replace("{symbol}", documentId);
                    }
                    else
                    {
                        Message = AppResources.message_file_not_recognized;
                    }

                    break;
                case OverwroteOldFile:
                    Message = AppResources.message_sideload_overwrite.Replace("{title}", Filename);
                    break;
            }
        }
    }
}
