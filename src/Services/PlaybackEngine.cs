/*
 * Plays one audio file at a time through NAudio, with a small state machine (stopped, playing,
 * paused, fading in, fading out) through which each change passes, so StateChanged fires once per
 * real transition. LoadTrack must come first: it tears down any previous output via Stop, opens
 * the file and binds a WaveOutEvent to it, and Play, Pause and the fades then act on that pair.
 * Fades run on a threading timer that steps the reader's volume 20 times a second and completes a
 * TaskCompletionSource that the async caller awaits. Stop and Dispose share flags with the stopped
 * handler and the timer callbacks, so teardown raises no TrackCompleted and ends any pending fade.
 */
using NAudio.Wave;
using System.IO;

namespace HotelBGMPlayer.Services
{
    public class PlaybackEngine : IDisposable
    {
        private IWavePlayer? _waveOut;
        private AudioFileReader? _audioFileReader;
        /// <summary>
        /// Written only through ChangeState, which raises StateChanged.
        /// </summary>
        private PlaybackState _state;
        private System.Threading.Timer? _fadeTimer;
        // The task of the running fade. Whatever drops its timer cancels it, so its caller never
        // waits on a fade that can no longer end.
        private TaskCompletionSource<bool>? _fadeCompletion;
        /// <summary>
        /// _targetVolume is the level set through Volume; _currentVolume is the level the reader
        /// has, which differs from it during fades.
        /// </summary>
        private float _targetVolume = 0.7f;
        private float _currentVolume = 0.7f;
        private bool _isDisposed = false;
        private bool _isStopping = false;

        public event EventHandler<TrackCompletedEventArgs>? TrackCompleted;
        public event EventHandler<PlaybackStateChangedEventArgs>? StateChanged;
        public event EventHandler<string>? ErrorOccurred;

        public PlaybackState State => _state;
        public TimeSpan CurrentPosition => _audioFileReader?.CurrentTime ?? TimeSpan.Zero;
        public TimeSpan TotalDuration => _audioFileReader?.TotalTime ?? TimeSpan.Zero;

        public float Volume
        {
            get => _targetVolume;
            set
            {
                // Out-of-range input is clamped, so 1.5 becomes 1.0 and -0.2 becomes 0.0. During a
                // fade only the target changes: a fade-in reads it on every tick as its cap, while
                // a fade-out ignores it.
                _targetVolume = Math.Clamp(value, 0.0f, 1.0f);
                // Only apply volume immediately if not fading
                if (_audioFileReader != null && _state != PlaybackState.FadingOut && _state != PlaybackState.FadingIn)
                {
                    _audioFileReader.Volume = _targetVolume;
                    _currentVolume = _targetVolume;
                }
            }
        }

        public void LoadTrack(string filePath)
        {
            try
            {
                // Stop releases the previous output and reader first, so a load that fails below
                // leaves no track loaded and the state Stopped.
                Stop();
                
                if (!File.Exists(filePath))
                    throw new FileNotFoundException($"Audio file not found: {filePath}");

                _audioFileReader = new AudioFileReader(filePath);
                // Starts at the target volume that Volume stored, not at the last faded level.
                _currentVolume = _targetVolume;
                _audioFileReader.Volume = _currentVolume;

                _waveOut = new WaveOutEvent();
                _waveOut.Init(_audioFileReader);
                // OnPlaybackStopped compares the sender with _waveOut to tell this output's events
                // from those of outputs already replaced.
                _waveOut.PlaybackStopped += OnPlaybackStopped;

                ChangeState(PlaybackState.Stopped);
            }
            catch (Exception ex)
            {
                // Listeners are told before the exception is rethrown, so the caller sees it too.
                ErrorOccurred?.Invoke(this, $"Error loading track: {ex.Message}");
                throw;
            }
        }

        public void Play()
        {
            if (_waveOut == null || _audioFileReader == null)
            {
                ErrorOccurred?.Invoke(this, "No track loaded");
                return;
            }

            // Paused resumes from the current position while Stopped rewinds to the start; in
            // Playing or either fading state the call does nothing.
            if (_state == PlaybackState.Paused)
            {
                _waveOut.Play();
                ChangeState(PlaybackState.Playing);
            }
            else if (_state == PlaybackState.Stopped)
            {
                _audioFileReader.Position = 0;
                _waveOut.Play();
                ChangeState(PlaybackState.Playing);
            }
        }

        public void Pause()
        {
            // Fading states count as audible, so Pause can interrupt a fade; FadeOutAsync also
            // calls this on its last tick.
            if (_waveOut != null && (_state == PlaybackState.Playing || _state == PlaybackState.FadingOut || _state == PlaybackState.FadingIn))
            {
                _waveOut.Pause();
                ChangeState(PlaybackState.Paused);
            }
        }

        public void Stop()
        {
            // Set flag to prevent repeated TrackCompleted events
            _isStopping = true;
            
            // The fade timer is dropped before the output. A callback already running holds its
            // own reference to the reader.
            _fadeTimer?.Dispose();
            _fadeTimer = null;
            // Cancelling makes an awaiting FadeOutAsync or FadeInAsync throw a
            // TaskCanceledException instead of waiting.
            _fadeCompletion?.TrySetCanceled();
            
            if (_waveOut != null)
            {
                _waveOut.Stop();
                _waveOut.Dispose();
                _waveOut = null;
            }

            if (_audioFileReader != null)
            {
                _audioFileReader.Dispose();
                _audioFileReader = null;
            }

            ChangeState(PlaybackState.Stopped);
            // Cleared only after teardown, so a PlaybackStopped raised while the output was
            // stopping is ignored.
            _isStopping = false;
        }

        public async Task FadeOutAsync(int durationSeconds)
        {
            // Only a playing track can fade out; otherwise the returned task completes at once.
            if (_audioFileReader == null || _state != PlaybackState.Playing)
                return;

            ChangeState(PlaybackState.FadingOut);
            _fadeTimer?.Dispose();
            // The earlier fade's timer and task are dropped, so two fades do not step the volume
            // together.
            _fadeCompletion?.TrySetCanceled();

            var startVolume = _currentVolume;
            // Example: 3 seconds at volume 0.7 gives 60 steps of about 0.0117 each, one every 50
            // ms. A zero duration ends on the first tick, since currentStep is then already at
            // least steps.
            var steps = durationSeconds * 20; // 20 steps per second for smooth fading
            var volumeStep = startVolume / steps;
            var intervalMs = 1000 / 20; // 20 steps per second

            // The callback completes this local tcs, not the field, so a later fade that replaces
            // _fadeCompletion cannot be finished by this timer.
            var tcs = _fadeCompletion = new TaskCompletionSource<bool>();
            var currentStep = 0;
            // Due time 0 fires the first step at once; callbacks run on thread-pool threads, so
            // Pause and StateChanged can be raised off the caller's thread.
            _fadeTimer = new System.Threading.Timer(_ =>
            {
                // The field is read once, so a reader that Stop clears mid-tick is not
                // dereferenced as null; a disposed engine just completes the task.
                var reader = _audioFileReader;
                if (reader == null || _isDisposed)
                {
                    _fadeTimer?.Dispose();
                    tcs.TrySetResult(true);
                    return;
                }

                currentStep++;
                _currentVolume = Math.Max(0.0f, startVolume - (volumeStep * currentStep));
                reader.Volume = _currentVolume;

                // Ends by pausing, not stopping, so the position is kept and a later Play or
                // FadeInAsync resumes there.
                if (currentStep >= steps || _currentVolume <= 0.0f)
                {
                    _fadeTimer?.Dispose();
                    _fadeTimer = null;
                    Pause();
                    tcs.TrySetResult(true);
                }
            }, null, 0, intervalMs);

            await tcs.Task;
        }

        public async Task FadeInAsync(int durationSeconds)
        {
            if (_audioFileReader == null)
                return;

            // Volume is zeroed before Play so the resumed or restarted track starts silent.
            _currentVolume = 0.0f;
            _audioFileReader.Volume = 0.0f;

            // Unlike FadeOutAsync, this also starts a Paused or Stopped track.
            if (_state != PlaybackState.Playing)
                Play();

            ChangeState(PlaybackState.FadingIn);
            _fadeTimer?.Dispose();
            _fadeCompletion?.TrySetCanceled();

            var steps = durationSeconds * 20; // 20 steps per second for smooth fading
            // Example: a target of 0.7 over 2 seconds gives 40 steps of 0.0175 each.
            var volumeStep = _targetVolume / steps;
            var intervalMs = 1000 / 20; // 20 steps per second

            var tcs = _fadeCompletion = new TaskCompletionSource<bool>();
            var currentStep = 0;
            _fadeTimer = new System.Threading.Timer(_ =>
            {
                var reader = _audioFileReader;
                if (reader == null || _isDisposed)
                {
                    _fadeTimer?.Dispose();
                    tcs.TrySetResult(true);
                    return;
                }

                currentStep++;
                // Capped by _targetVolume read each tick, so lowering Volume mid-fade stops the
                // rise at the new level and ends the fade.
                _currentVolume = Math.Min(_targetVolume, volumeStep * currentStep);
                reader.Volume = _currentVolume;

                if (currentStep >= steps || _currentVolume >= _targetVolume)
                {
                    _fadeTimer?.Dispose();
                    _fadeTimer = null;
                    // The tracked level is set to exactly the target, whatever the last step left.
                    _currentVolume = _targetVolume;
                    ChangeState(PlaybackState.Playing);
                    tcs.TrySetResult(true);
                }
            }, null, 0, intervalMs);

            await tcs.Task;
        }

        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // Ignore events when we're intentionally stopping (e.g., track change or app closing),
            // and those an output raises after it has been stopped and replaced.
            if (_isStopping || sender != _waveOut)
                return;
                
            if (e.Exception != null)
            {
                ErrorOccurred?.Invoke(this, $"Playback error: {e.Exception.Message}");
            }

            // A stop in the Paused or Stopped state raises no TrackCompleted; an error stop while
            // playing raises both ErrorOccurred and TrackCompleted.
            if (_state == PlaybackState.Playing || _state == PlaybackState.FadingIn || _state == PlaybackState.FadingOut)
            {
                TrackCompleted?.Invoke(this, new TrackCompletedEventArgs());
            }
        }

        private void ChangeState(PlaybackState newState)
        {
            // Repeated states raise nothing, so the Stopped set by LoadTrack right after Stop
            // fires no second event.
            if (_state != newState)
            {
                var oldState = _state;
                _state = newState;
                StateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(oldState, newState));
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            // Set before teardown, so a timer callback still running sees it and finishes its fade
            // task without touching the reader.
            _isDisposed = true;
            _fadeTimer?.Dispose();
            Stop();
        }
    }

    /// <summary>
    /// Raised when the output stops on its own while audible; it carries no data.
    /// </summary>
    public class TrackCompletedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carries both states of a transition; ChangeState creates one only when they differ.
    /// </summary>
    public class PlaybackStateChangedEventArgs : EventArgs
    {
        public PlaybackState OldState { get; }
        public PlaybackState NewState { get; }

        public PlaybackStateChangedEventArgs(PlaybackState oldState, PlaybackState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}
