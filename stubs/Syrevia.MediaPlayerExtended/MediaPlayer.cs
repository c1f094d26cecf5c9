// Stand-in for Syrevia.MediaPlayerExtended.MediaPlayer: the player's states and calls as an Android
// media player has them (a call in the wrong state throws IllegalStateException), a position that a
// clock advances at the playback speed while it plays, cues fired as playback passes them, and
// completion at the end. Length and frame size come from the source's metadata (TagLib through the
// Android stand-in's MediaMetadataRetriever); no picture or sound is decoded. Events are raised on
// the app's main thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Media;
using Android.Views;
using Java.Lang;

namespace Syrevia.MediaPlayerExtended
{
    public class MediaPlayer : Java.Lang.Object
    {
        private const int TickMilliseconds = 10;
        private readonly object _gate = new object();
        private readonly List<Cue> _cues = new List<Cue>();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly Timer _timer;
        private State _state = State.Idle;
        private UriSource _source;
        private (int Video, int Audio) _tracks;
        private double _basePosition;
        private double _passedPosition;
        private float _playbackSpeed = 1f;

        public MediaPlayer()
        {
            _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
        }

        private enum State
        {
            Idle,
            Initialized,
            Preparing,
            Prepared,
            Started,
            Paused,
            Stopped,
            PlaybackCompleted,
            Error
        }

        public event EventHandler<CueEventArgs> Cue;

        public event EventHandler<CompletionEventArgs> Completion;

        public event EventHandler<ErrorEventArgs> Error;

        public event EventHandler<PreparedEventArgs> Prepared;

        public Surface Surface { get; private set; }

        public int Duration { get; private set; }

        public int VideoWidth { get; private set; }

        public int VideoHeight { get; private set; }

        public bool IsPlaying
        {
            get
            {
                lock (_gate)
                {
                    return _state == State.Started;
                }
            }
        }

        /// <summary>Milliseconds from the start.</summary>
        public int CurrentPosition
        {
            get
            {
                lock (_gate)
                {
                    return (int)Position();
                }
            }
        }

        public float PlaybackSpeed
        {
            get => _playbackSpeed;
            set
            {
                lock (_gate)
                {
                    Rebase();
                    _playbackSpeed = value;
                }
            }
        }

        public void SetSurface(Surface surface) => Surface = surface;

        public void PrepareAsync()
        {
            lock (_gate)
            {
                Require(State.Initialized, State.Stopped);
                _state = State.Preparing;
            }

            var source = _source;
            Task.Run(() =>
            {
                try
                {
                    using (var retriever = source.CreateRetriever())
                    {
                        lock (_gate)
                        {
                            if (_state != State.Preparing || _source != source)
                            {
                                return;
                            }

                            Duration = int.Parse(retriever.ExtractMetadata(MetadataKey.Duration));
                            VideoWidth = _tracks.Video < 0 ? 0 : int.Parse(retriever.ExtractMetadata(MetadataKey.VideoWidth) ?? "0");
                            VideoHeight = _tracks.Video < 0 ? 0 : int.Parse(retriever.ExtractMetadata(MetadataKey.VideoHeight) ?? "0");
                            _state = State.Prepared;
                        }
                    }

                    Post(() => Prepared?.Invoke(this, new PreparedEventArgs(this)));
                }
                catch (RuntimeException)
                {
                    lock (_gate)
                    {
                        _state = State.Error;
                    }

                    Post(() => Error?.Invoke(this, new ErrorEventArgs(this)));
                }
            });
        }

        /// <summary>Plays on from the position; after completion, from the start.</summary>
        public void Start()
        {
            lock (_gate)
            {
                Require(State.Prepared, State.Started, State.Paused, State.PlaybackCompleted);
                if (_state == State.PlaybackCompleted)
                {
                    _basePosition = _passedPosition = 0;
                }

                if (_state != State.Started)
                {
                    _state = State.Started;
                    _clock.Restart();
                    _timer.Change(TickMilliseconds, TickMilliseconds);
                }
            }
        }

        public void Pause()
        {
            lock (_gate)
            {
                Require(State.Prepared, State.Started, State.Paused, State.PlaybackCompleted);
                if (_state == State.Started)
                {
                    Rebase();
                    _state = State.Paused;
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                Require(State.Prepared, State.Started, State.Paused, State.PlaybackCompleted, State.Stopped);
                Rebase();
                _state = State.Stopped;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>Moves to msec (within the media); cues up to there are passed without firing. A completed player is paused there.</summary>
        public void SeekTo(int msec)
        {
            lock (_gate)
            {
                Require(State.Prepared, State.Started, State.Paused, State.PlaybackCompleted);
                _basePosition = _passedPosition = System.Math.Clamp(msec, 0, Duration);
                _clock.Restart();
                if (_state == State.PlaybackCompleted)
                {
                    _state = State.Paused;
                }
            }
        }

        public void Reset()
        {
            lock (_gate)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _state = State.Idle;
                _source = null;
                _cues.Clear();
                _basePosition = _passedPosition = 0;
                Duration = VideoWidth = VideoHeight = 0;
            }
        }

        /// <summary>Fires the Cue event with the data when playback passes time (milliseconds).</summary>
        public void AddCue(int time, Java.Lang.Object data)
        {
            lock (_gate)
            {
                _cues.Add(new Cue(time, data));
            }
        }

        /// <summary>Only in the idle state; a local file that cannot be opened throws Java.IO.IOException.</summary>
        internal void SetDataSource(UriSource source, (int Video, int Audio) tracks)
        {
            lock (_gate)
            {
                Require(State.Idle);
                if (!source.IsRemote)
                {
                    try
                    {
                        source.Context.ContentResolver.OpenInputStream(source.Uri).Dispose();
                    }
                    catch (System.IO.IOException ex)
                    {
                        throw new Java.IO.IOException(ex.Message, ex);
                    }
                }

                _source = source;
                _tracks = tracks;
                _state = State.Initialized;
            }
        }

        protected override void Dispose(bool disposing)
        {
            _timer.Dispose();
        }

        private static void Post(Action action) => AndroidDevice.MainThread.Post(_ => action(), null);

        private void Require(params State[] states)
        {
            if (!states.Contains(_state))
            {
                throw new IllegalStateException($"Called in state {_state}");
            }
        }

        private double Position() =>
            _state == State.Started
                ? System.Math.Min(Duration, _basePosition + _clock.Elapsed.TotalMilliseconds * _playbackSpeed)
                : _basePosition;

        private void Rebase()
        {
            _basePosition = Position();
            _clock.Restart();
        }

        private void Tick()
        {
            List<Cue> passed;
            bool completed;
            lock (_gate)
            {
                if (_state != State.Started)
                {
                    return;
                }

                var position = Position();
                passed = _cues.Where(cue => cue.Time > _passedPosition && cue.Time <= position).OrderBy(cue => cue.Time).ToList();
                _passedPosition = position;
                completed = position >= Duration;
                if (completed)
                {
                    _basePosition = Duration;
                    _state = State.PlaybackCompleted;
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            foreach (var cue in passed)
            {
                Post(() => Cue?.Invoke(this, new CueEventArgs(cue)));
            }

            if (completed)
            {
                Post(() => Completion?.Invoke(this, new CompletionEventArgs(this)));
            }
        }

        public class CueEventArgs : EventArgs
        {
            public CueEventArgs(Cue p1)
            {
                P1 = p1;
            }

            public Cue P1 { get; }
        }

        public class CompletionEventArgs : EventArgs
        {
            public CompletionEventArgs(MediaPlayer p0)
            {
                P0 = p0;
            }

            public MediaPlayer P0 { get; }
        }

        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(MediaPlayer p0)
            {
                P0 = p0;
            }

            public MediaPlayer P0 { get; }
        }

        public class PreparedEventArgs : EventArgs
        {
            public PreparedEventArgs(MediaPlayer p0)
            {
                P0 = p0;
            }

            public MediaPlayer P0 { get; }
        }
    }
}
