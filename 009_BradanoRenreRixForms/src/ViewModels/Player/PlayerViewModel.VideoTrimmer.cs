/*
 * Holds one playlist item's video trim edit while trim mode is open. The trim start and end times
 * are reactive properties. Accepting turns them into offsets and passes them to the item's Trim
 * only when they differ from the item's current offsets. Accept and cancel both signal leaving
 * trim mode through TrimModeExited, which carries true only when a trim was saved.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Bradano.RenreRix.Forms.ViewModels.Playlists;
using Bradano.Meps.XPlat.Media.Models;

namespace Bradano.RenreRix.Forms.ViewModels.Player
{
	public static partial class PlayerViewModel
	{
        private sealed class VideoTrimmerViewModel : ReactiveObject, ITrimmerViewModel
        {
			private readonly IPlaylistItemViewModel _playlistItem;

			/// <summary>
			/// Pushes true after a changed trim is applied, and false on cancel or on an accept
			/// with no change.
			/// </summary>
			private readonly Subject<bool> _trimModeExited = new Subject<bool>();

			[Reactive]
			public string MediaSource
			{
				get;
				set;
			}

			[Reactive]
			public TimeSpan StartTime
			{
				get;
				set;
			}

			[Reactive]
			public TimeSpan EndTime
			{
				get;
				set;
			}

			[Reactive]
			public TimeSpan TrimStartTime
			{
				get;
				set;
			}

			[Reactive]
			public TimeSpan TrimEndTime
			{
				get;
				set;
			}

			public ReactiveCommand<Unit, Unit> PlayPauseCommand
			{
				get;
			}

			public ReactiveCommand<Unit, Unit> TrimAcceptCommand
			{
				get;
			}

			public ReactiveCommand<Unit, Unit> TrimCancelCommand
			{
				get;
			}

			public SourceState SourceState
			{
				get;
				set;
			}

			public IObservable<bool> TrimModeExited
			{
				get
				{
					return this._trimModeExited;
				}
			}

			public bool HasTrimChanged
			{
				get
				{
					// The comparison is between nullable offsets, so an untrimmed side (null)
					// equals a stored null offset.
					return this.NewStartOffset != this._playlistItem.StartTrimOffset
						|| this.NewEndOffset != this._playlistItem.EndTrimOffset;
				}
			}

			private TimeSpan? NewStartOffset
			{
				get
				{
					// A zero start position means no start trim and maps to a null offset.
					return (this.TrimStartTime != TimeSpan.Zero) ? new TimeSpan?(this.TrimStartTime) : null;
				}
			}

			private TimeSpan? NewEndOffset
			{
				get
				{
					// The end position is turned into an offset from the end: BaseDuration 60s
					// with TrimEndTime 50s gives 10s; zero gives null.
					return (this.TrimEndTime != TimeSpan.Zero) ? new TimeSpan?(this._playlistItem.BaseDuration - this.TrimEndTime) : null;
				}
			}

			internal VideoTrimmerViewModel(Action togglePlaystate, IPlaylistItemViewModel playlistItem)
			{
				this._playlistItem = playlistItem;
				this.PlayPauseCommand = ReactiveCommand.Create(togglePlaystate, null, null);
				this.TrimAcceptCommand = ReactiveCommand.Create(new Action(this.SaveAndExit), null, null);
				this.TrimCancelCommand = ReactiveCommand.Create(new Action(this.Exit), null, null);
			}

			public void Exit()
			{
				this._trimModeExited.OnNext(false);
			}

			private void SaveAndExit()
			{
				// With no change, Trim is not called and the exit reports false.
				if (this.HasTrimChanged)
				{
					this._playlistItem.Trim(this.NewStartOffset, this.NewEndOffset);
					this._trimModeExited.OnNext(true);
					return;
				}
				this._trimModeExited.OnNext(false);
			}
		}
	}
}
