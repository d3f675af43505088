// Stand-in for the Silverlight MediaElement: a clock, no decoding.
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// Plays a source as a clock. SetSource moves to Opening and opens the source on a worker
    /// thread; then MediaOpened is raised and the element plays when AutoPlay is on (else it stops).
    /// Position advances with real time while Playing; setting it seeks. At the source's duration the element stays
    /// paused at the end and raises MediaEnded; Play there does nothing until Stop. A source without
    /// a duration plays until stopped. A source that cannot be opened closes the element and raises
    /// MediaFailed. Source = null closes it. Every event is raised on the UI dispatcher.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        private readonly object _sync = new object();
        /// <summary>
        /// In this stub, Position is this stopwatch plus _clockStart and no frame is decoded or
        /// rendered, unlike Silverlight, which plays the media's audio and video.
        /// </summary>
        private readonly Stopwatch _clock = new Stopwatch();
        private TimeSpan _clockStart;
        private TimeSpan? _duration;
        private Uri _source;
        private bool _playRequested;
        private int _generation;
        private Timer _endTimer;

        public MediaElement()
        {
            AutoPlay = true;
            Volume = 0.5;
        }

        public event RoutedEventHandler CurrentStateChanged;

        public event RoutedEventHandler MediaOpened;

        public event RoutedEventHandler MediaEnded;

        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        /// <summary>
        /// Never raised: the element is never put in a visual tree.
        /// </summary>
        public event RoutedEventHandler Loaded
        {
            add { }
            remove { }
        }

        public bool AutoPlay { get; set; }

        /// <summary>
        /// Stored only in this stub: nothing is heard, whereas Silverlight applies the value to the
        /// audio output.
        /// </summary>
        public double Volume { get; set; }

        public MediaElementState CurrentState { get; private set; }

        public TimeSpan Position
        {
            get
            {
                lock (_sync)
                {
                    return CurrentPosition();
                }
            }
            set
            {
                lock (_sync)
                {
                    bool playing = CurrentState == MediaElementState.Playing;
                    StopClock();
                    _clockStart = value;
                    if (playing)
                    {
                        StartClock();
                    }
                }
            }
        }

        /// <summary>
        /// A non-null address opens without being read (the clock has no duration for it); null
        /// closes the element.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                if (value == null)
                {
                    lock (_sync)
                    {
                        Reset();
                        SetState(MediaElementState.Closed);
                    }
                }
                else
                {
                    Open(null, value);
                }
            }
        }

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            Open(mediaStreamSource, null);
        }

        public void Play()
        {
            lock (_sync)
            {
                if (CurrentState == MediaElementState.Opening)
                {
                    _playRequested = true;
                }
                else if ((CurrentState == MediaElementState.Stopped || CurrentState == MediaElementState.Paused) && !AtEnd())
                {
                    StartClock();
                    SetState(MediaElementState.Playing);
                }
            }
        }

        public void Pause()
        {
            lock (_sync)
            {
                if (CurrentState == MediaElementState.Opening)
                {
                    _playRequested = false;
                }
                else if (CurrentState == MediaElementState.Playing || CurrentState == MediaElementState.Stopped)
                {
                    StopClock();
                    SetState(MediaElementState.Paused);
                }
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (CurrentState == MediaElementState.Opening)
                {
                    _playRequested = false;
                }
                else if (CurrentState == MediaElementState.Playing || CurrentState == MediaElementState.Paused || CurrentState == MediaElementState.Stopped)
                {
                    StopClock();
                    _clockStart = TimeSpan.Zero;
                    SetState(MediaElementState.Stopped);
                }
            }
        }

        private void Open(MediaStreamSource mediaStreamSource, Uri source)
        {
            int generation;
            lock (_sync)
            {
                Reset();
                _source = source;
                generation = _generation;
                SetState(MediaElementState.Opening);
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                TimeSpan? duration = null;
                Exception error = null;
                try
                {
                    if (mediaStreamSource != null)
                    {
                        // In this stub, the source's Open runs to completion on a pool thread and
                        // returns the duration, in place of Silverlight's OpenMediaAsync and
                        // ReportOpenMediaCompleted exchange; an exception from it ends in
                        // MediaFailed.
                        duration = mediaStreamSource.Open();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }

                Deployment.Current.Dispatcher.BeginInvoke(() => OnOpened(generation, duration, error));
            });
        }

        private void OnOpened(int generation, TimeSpan? duration, Exception error)
        {
            lock (_sync)
            {
                if (generation != _generation)
                {
                    return;
                }

                if (error != null)
                {
                    Reset();
                    CurrentState = MediaElementState.Closed;
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        EventHandler<ExceptionRoutedEventArgs> handler = MediaFailed;
                        if (handler != null)
                        {
                            handler(this, new ExceptionRoutedEventArgs(error));
                        }
                    });
                    return;
                }

                _duration = duration;
                Raise(() => MediaOpened);
                if (AutoPlay || _playRequested)
                {
                    StartClock();
                    SetState(MediaElementState.Playing);
                }
                else
                {
                    SetState(MediaElementState.Stopped);
                }
            }
        }

        private void OnEndTimer(int generation)
        {
            lock (_sync)
            {
                if (generation != _generation || CurrentState != MediaElementState.Playing)
                {
                    return;
                }

                if (!AtEnd())
                {
                    ArmEndTimer();
                    return;
                }

                StopClock();
                CurrentState = MediaElementState.Paused;
                Raise(() => MediaEnded);
            }
        }

        /// <summary>
        /// Forgets the source: later open results and end timers of the old one are ignored.
        /// </summary>
        private void Reset()
        {
            _generation++;
            StopClock();
            _clockStart = TimeSpan.Zero;
            _duration = null;
            _source = null;
            _playRequested = false;
        }

        private TimeSpan CurrentPosition()
        {
            TimeSpan position = _clockStart + _clock.Elapsed;
            if (_duration.HasValue && position > _duration.Value)
            {
                return _duration.Value;
            }

            return position;
        }

        private bool AtEnd()
        {
            return _duration.HasValue && CurrentPosition() >= _duration.Value;
        }

        private void StartClock()
        {
            _clock.Restart();
            ArmEndTimer();
        }

        private void StopClock()
        {
            _clockStart = CurrentPosition();
            _clock.Reset();
            if (_endTimer != null)
            {
                _endTimer.Dispose();
                _endTimer = null;
            }
        }

        private void ArmEndTimer()
        {
            if (!_duration.HasValue)
            {
                return;
            }

            if (_endTimer != null)
            {
                _endTimer.Dispose();
            }

            TimeSpan left = _duration.Value - CurrentPosition();
            int generation = _generation;
            _endTimer = new Timer(state => Deployment.Current.Dispatcher.BeginInvoke(() => OnEndTimer(generation)), null, left < TimeSpan.Zero ? TimeSpan.Zero : left, Timeout.InfiniteTimeSpan);
        }

        private void SetState(MediaElementState state)
        {
            if (CurrentState != state)
            {
                CurrentState = state;
                Raise(() => CurrentStateChanged);
            }
        }

        private void Raise(Func<RoutedEventHandler> getHandler)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                RoutedEventHandler handler = getHandler();
                if (handler != null)
                {
                    handler(this, new RoutedEventArgs());
                }
            });
        }
    }
}
