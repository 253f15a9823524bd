/*
 * Coordinates hotel background music and prayer audio through two separate playback engines, a
 * prayer scheduler and a 30-second quiet-hours timer, all of which report back into one shared
 * mode field. Startup reads settings, loads the default active playlist and starts the scheduler.
 * Approaching-prayer and prayer-time events fade out or pause the background engine, switch to
 * Prayer mode and play the prayer audio. When that audio completes, music is resumed after a
 * buffer. The monitor tick can stop either engine at any time. Every public command first checks
 * the current mode, so StartSystemAsync must run before the playback commands do anything useful.
 */
using Microsoft.EntityFrameworkCore;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using System.Text.Json;
using System;
 using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HotelBGMPlayer.Services
{
    // ── Qatar time helper ────────────────────────────────────────────────────
    // All scheduling logic uses UTC+3 (Qatar/Gulf Standard Time).
    // DateTime.Now uses the Windows system clock which may be set to any TZ.
    public class PlaybackManager : IDisposable
    {
        /// <summary>
        /// Used only for playlist queries; settings are always read through a separate short-lived
        /// context in LoadSettingsAsync.
        /// </summary>
        private readonly HotelBGMContext _context;
        private readonly PlaybackEngine _backgroundEngine;
        private readonly PlaybackEngine _prayerEngine;
        private readonly PrayerSchedulerService _prayerScheduler;
        private readonly LoggingService _loggingService;

        /// <summary>
        /// Shared state read and written by UI commands, scheduler callbacks and timer ticks; it
        /// changes only through ChangeMode so ModeChanged stays in step with it.
        /// </summary>
        private SystemMode _currentMode;
        private Playlist _currentPlaylist;
        public RepeatMode RepeatMode { get; set; }
        /// <summary>
        /// -1 means no item selected yet; PlayBackgroundMusicAsync turns it into 0, and
        /// LoadPlaylistAsync resets it to -1.
        /// </summary>
        private int _currentTrackIndex = -1;
        private List<PlaylistItem> _currentPlaylistItems = new List<PlaylistItem>();
        private bool _shuffleMode = false;
        private bool _isDisposed;
        /// <summary>
        /// Set by the approaching-prayer and prayer-time handlers and read after the prayer audio
        /// ends to decide between resuming music and going to Stopped.
        /// </summary>
        private bool _resumeBackgroundAfterPrayer = false;

        // System Monitor fields
        private bool _quietHoursEnabled = false;
        /// <summary>
        /// Both bounds are times of day in Qatar time; a key that is present but unparseable leaves
        /// the field at its default of TimeSpan.Zero.
        /// </summary>
        private TimeSpan _quietHoursStart;
        private TimeSpan _quietHoursEnd;
        /// <summary>
        /// System.Threading.Timer invokes its callback on thread-pool threads, so ticks can run
        /// alongside prayer handlers and UI calls.
        /// </summary>
        private System.Threading.Timer _systemMonitorTimer;

        // QatarNow is defined at the bottom of this class file (private static DateTime QatarNow()).

        // ── Events ────────────────────────────────────────────────────────────
        public event EventHandler<SystemModeChangedEventArgs> ModeChanged;
        public event EventHandler<TrackChangedEventArgs> TrackChanged;
        public event EventHandler<PrayerEventArgs> PrayerStarted;
        public event EventHandler<PrayerEventArgs> PrayerEnded;
        public event EventHandler<string> StatusMessage;

        // ── Properties ────────────────────────────────────────────────────────
        public SystemMode CurrentMode => _currentMode;

        public Playlist CurrentPlaylist => _currentPlaylist;

        /// <summary>
        /// Returns null while the index is -1 or after a reload has shrunk the list below the
        /// stored index.
        /// </summary>
        public Track CurrentTrack
        {
            get
            {
                if (_currentTrackIndex >= 0 && _currentTrackIndex < _currentPlaylistItems.Count)
                    return _currentPlaylistItems[_currentTrackIndex].Track;
                return null;
            }
        }

        public PlaybackEngine BackgroundEngine => _backgroundEngine;
        public PlaybackEngine PrayerEngine => _prayerEngine;

        // ── Constructor ───────────────────────────────────────────────────────
        public PlaybackManager(HotelBGMContext context, LoggingService loggingService)
        {
            _context = context;
            _loggingService = loggingService;

            _backgroundEngine = new PlaybackEngine();
            // A second engine keeps prayer audio independent, so the background track can stay
            // paused at its position and later fade back in.
            _prayerEngine = new PlaybackEngine();
            _prayerScheduler = new PrayerSchedulerService();

            // Wire up events
            _backgroundEngine.TrackCompleted += OnBackgroundTrackCompleted;
            // Scheduler events are subscribed here, but none fire until StartSystemAsync calls
            // _prayerScheduler.Start().
            _prayerEngine.TrackCompleted += OnPrayerTrackCompleted;
            _prayerScheduler.PrayerTimeReached += OnPrayerTimeReached;
            _prayerScheduler.PrayerApproaching += OnPrayerApproaching;
        }

        // ── Public Methods ────────────────────────────────────────────────────

        public async Task StartSystemAsync()
        {
            try
            {
                // Load settings
                var settings = await LoadSettingsAsync();

                // Apply settings
                _shuffleMode = settings.GetValueOrDefault("ShuffleMode", "false") == "true";
                // The second argument true makes the enum parse case-insensitive; on failure
                // RepeatMode keeps its previous value.
                if (Enum.TryParse<RepeatMode>(settings.GetValueOrDefault("RepeatMode", "RepeatAll"), true, out var repeat))
                    this.RepeatMode = repeat;

                _quietHoursEnabled = settings.GetValueOrDefault("QuietHoursEnabled", "false") == "true";
                if (TimeSpan.TryParse(settings.GetValueOrDefault("QuietHoursStart", "21:30"), out var qs))
                    _quietHoursStart = qs;
                if (TimeSpan.TryParse(settings.GetValueOrDefault("QuietHoursEnd", "06:30"), out var qe))
                    _quietHoursEnd = qe;

                // Start system monitor timer to check Quiet Hours every 30 s
                _systemMonitorTimer = new System.Threading.Timer(
                    OnSystemMonitorTick,
                    null,
                    TimeSpan.Zero,
                    TimeSpan.FromSeconds(30));

                // A non-numeric value throws FormatException, which the catch block logs and
                // rethrows. Example: "70" gives a volume of 0.7f.
                int backgroundVolume = int.Parse(settings.GetValueOrDefault("BackgroundVolume", "70"));
                _backgroundEngine.Volume = backgroundVolume / 100f;

                // Load default playlist
                var defaultPlaylist = await _context.Playlists
                    .FirstOrDefaultAsync(p => p.IsDefault && p.IsActive);

                // With no active default playlist nothing is loaded, and the auto-start check
                // below then fails because the item list is empty.
                if (defaultPlaylist != null)
                {
                    await LoadPlaylistAsync(defaultPlaylist.PlaylistId);
                }

                // Start prayer scheduler
                _prayerScheduler.Start();

                // Check if auto-start is enabled (default true)
                if (settings.GetValueOrDefault("AutoStartPlayback", "true") == "true" && _currentPlaylistItems.Any())
                {
                    await PlayBackgroundMusicAsync();
                }

                await _loggingService.LogAsync(LogEventType.Info, "System started successfully");
                StatusMessage?.Invoke(this, "System started");
            }
            catch (Exception ex)
            {
                await _loggingService.LogAsync(LogEventType.Error, $"Error starting system: {ex.Message}");
                throw;
            }
        }

        public async Task StopSystemAsync()
        {
            // The scheduler is stopped first so no new prayer event can restart an engine while
            // the engines are being stopped.
            _prayerScheduler.Stop();
            _backgroundEngine.Stop();
            _prayerEngine.Stop();
            _systemMonitorTimer?.Dispose();
            ChangeMode(SystemMode.Stopped);

            await _loggingService.LogAsync(LogEventType.Info, "System stopped");
            StatusMessage?.Invoke(this, "System stopped");
        }

        public async Task LoadPlaylistAsync(int playlistId)
        {
            _currentPlaylist = await _context.Playlists
                .FirstOrDefaultAsync(p => p.PlaylistId == playlistId);

            // The current playlist field has already been overwritten with null at this point
            // before the throw.
            if (_currentPlaylist == null)
                throw new InvalidOperationException("Playlist not found");

            // Inactive tracks are filtered out here, so positions in this list need not match
            // SortOrder values.
            _currentPlaylistItems = await _context.PlaylistItems
                .Include(pi => pi.Track)
                .Where(pi => pi.PlaylistId == playlistId && pi.Track.IsActive)
                .OrderBy(pi => pi.SortOrder)
                .ToListAsync();

            if (_shuffleMode)
            {
                ShufflePlaylist();
            }

            // Resetting to -1 makes the next play start from the first item, which is a random
            // item when shuffle is on. The engine that is already playing is not stopped here.
            _currentTrackIndex = -1;

            StatusMessage?.Invoke(this, $"Loaded playlist: {_currentPlaylist.Name}");
        }

        public async Task PlayBackgroundMusicAsync()
        {
            if (_currentPlaylistItems == null || !_currentPlaylistItems.Any())
            {
                StatusMessage?.Invoke(this, "No tracks in playlist");
                return;
            }

            // Check if we're in quiet hours
            if (_currentMode == SystemMode.QuietHours)
            {
                StatusMessage?.Invoke(this, "Cannot start playback during Quiet Hours");
                return;
            }

            // Don't start if during prayer
            if (_currentMode == SystemMode.Prayer)
            {
                StatusMessage?.Invoke(this, "Cannot start background music during prayer");
                return;
            }

            if (_currentTrackIndex < 0)
                _currentTrackIndex = 0;

            var track = _currentPlaylistItems[_currentTrackIndex].Track;

            // The track at the current index is reloaded from the start each time, so RepeatOne
            // and a resume through this method begin the track over.
            _backgroundEngine.LoadTrack(track.FilePath);
            _backgroundEngine.Play();

            ChangeMode(SystemMode.BackgroundMusic);

            TrackChanged?.Invoke(this, new TrackChangedEventArgs { Track = track });

            await _loggingService.LogAsync(LogEventType.BackgroundStart,
                $"Playing: {track.DisplayName}", trackId: track.TrackId);

            StatusMessage?.Invoke(this, $"Playing: {track.DisplayName}");
        }

        public void PauseBackgroundMusic()
        {
            _backgroundEngine.Pause();
            StatusMessage?.Invoke(this, "Background music paused");
        }

        public void NextTrack()
        {
            if (_currentPlaylistItems == null || !_currentPlaylistItems.Any()) return;

            // The modulo wraps around. Example: with 3 items, index 2 becomes 0, and -1 becomes 0.
            _currentTrackIndex = (_currentTrackIndex + 1) % _currentPlaylistItems.Count;
            // The task is started without being awaited, so NextTrack returns as soon as the first
            // await inside PlayBackgroundMusicAsync is reached.
            PlayBackgroundMusicAsync();
        }

        public void PreviousTrack()
        {
            if (_currentPlaylistItems == null || !_currentPlaylistItems.Any()) return;

            _currentTrackIndex--;
            // Example: with 4 items, index 0 becomes -1 and wraps to 3; an unset index of -1 also
            // goes to 3.
            if (_currentTrackIndex < 0)
                _currentTrackIndex = _currentPlaylistItems.Count - 1;

            PlayBackgroundMusicAsync();
        }

        // ── Event Handlers ────────────────────────────────────────────────────

        private void OnBackgroundTrackCompleted(object sender, TrackCompletedEventArgs e)
        {
            // Completions that arrive in any other mode, such as after a fade-out for prayer or in
            // quiet hours, do not advance the playlist.
            if (_currentMode == SystemMode.BackgroundMusic)
            {
                switch (RepeatMode)
                {
                    case RepeatMode.RepeatOne:
                        PlayBackgroundMusicAsync();
                        break;
                    case RepeatMode.RepeatAll:
                        NextTrack();
                        break;
                    case RepeatMode.NoRepeat:
                        // Example: with 3 items, index 2 is the last one, so playback ends with a
                        // status message instead of wrapping.
                        if (_currentTrackIndex < _currentPlaylistItems.Count - 1)
                            NextTrack();
                        else
                            StatusMessage?.Invoke(this, "Playlist finished");
                        break;
                }
            }
        }

        /// <summary>
        /// async void is used because this is an event handler. Exceptions are caught inside, since
        /// an escaping one could not be observed by the caller.
        /// </summary>
        private async void OnPrayerApproaching(object sender, PrayerSchedule e)
        {
            try
            {
                var settings = await LoadSettingsAsync();
                int fadeOutSeconds = int.Parse(settings.GetValueOrDefault("FadeOutSeconds", "5"));

                if (_currentMode == SystemMode.BackgroundMusic)
                {
                    // The flag is set before the fade so that HandlePrayerTimeAsync still sees
                    // resume intent even if the prayer time arrives mid-fade.
                    _resumeBackgroundAfterPrayer = true;
                    await _backgroundEngine.FadeOutAsync(fadeOutSeconds);
                    ChangeMode(SystemMode.WaitingForPrayer);

                    await _loggingService.LogAsync(LogEventType.BackgroundPause,
                        $"Paused for upcoming {e.PrayerType.Name} prayer");

                    StatusMessage?.Invoke(this, $"Waiting for {e.PrayerType.Name} prayer");
                }
            }
            catch (Exception ex)
            {
                await _loggingService.LogAsync(LogEventType.Error, $"Error handling approaching prayer: {ex.Message}");
            }
        }

        private async void OnPrayerTimeReached(object sender, PrayerTimeEventArgs e)
        {
            try
            {
                await HandlePrayerTimeAsync(e);
            }
            catch (Exception ex)
            {
                await _loggingService.LogAsync(LogEventType.Error, $"Error handling prayer time: {ex.Message}");
            }
        }

        private async Task HandlePrayerTimeAsync(PrayerTimeEventArgs e)
        {
            // Yielding makes the rest of the method run after the scheduler's event invocation has
            // returned.
            await Task.Yield();

            var settings = await LoadSettingsAsync();
            int fadeOutSeconds = int.Parse(settings.GetValueOrDefault("FadeOutSeconds", "5"));

            // A prayer in quiet hours is skipped entirely; no Prayer mode is entered and
            // PrayerStarted is not raised.
            if (_currentMode == SystemMode.QuietHours)
            {
                await _loggingService.LogAsync(LogEventType.Info,
                    $"Skipped {e.PrayerType.Name} prayer due to Quiet Hours");
                return;
            }

            // In this mode the music was already faded out by OnPrayerApproaching; pausing keeps
            // its position for the fade-in after the prayer.
            if (_currentMode == SystemMode.WaitingForPrayer)
            {
                _resumeBackgroundAfterPrayer = true;
                _backgroundEngine.Pause();
            }
            else if (_currentMode == SystemMode.BackgroundMusic)
            {
                _resumeBackgroundAfterPrayer = true;
                await _backgroundEngine.FadeOutAsync(fadeOutSeconds);

                await _loggingService.LogAsync(LogEventType.BackgroundPause,
                    $"Paused for {e.PrayerType.Name} prayer (immediate)");
            }
            else
            {
                // Any other mode, for example Stopped, means nothing was playing, so the music is
                // not restarted after the prayer.
                _resumeBackgroundAfterPrayer = false;
            }

            ChangeMode(SystemMode.Prayer);

            PrayerStarted?.Invoke(this, new PrayerEventArgs { PrayerType = e.PrayerType });

            // VolumePercent is scaled to 0-1. Example: 80 gives 0.8f, independent of the
            // background engine's volume.
            _prayerEngine.Volume = e.VolumePercent / 100f;
            _prayerEngine.LoadTrack(e.AudioTrack.FilePath);
            _prayerEngine.Play();

            await _loggingService.LogAsync(LogEventType.PrayerStart,
                $"{e.PrayerType.Name} prayer started",
                trackId: e.AudioTrack.TrackId,
                prayerTypeId: e.PrayerType.PrayerTypeId);

            StatusMessage?.Invoke(this, $"Playing {e.PrayerType.Name} prayer");
        }

private async void OnPrayerTrackCompleted(object sender, TrackCompletedEventArgs e)
{
    try
    {
        var settings = await LoadSettingsAsync();
        // With the default of 5, the mode stays Prayer for five minutes after the audio ends, so
        // background commands are refused during that time.
        int bufferMinutes = int.Parse(settings.GetValueOrDefault("BufferAfterPrayerMinutes", "5"));
        int fadeInSeconds = int.Parse(settings.GetValueOrDefault("FadeInSeconds", "3"));

        if (bufferMinutes > 0)
            await Task.Delay(TimeSpan.FromMinutes(bufferMinutes));

        await _loggingService.LogAsync(LogEventType.PrayerEnd, "Prayer audio completed");
        // The arguments carry no PrayerType, so handlers receive null for it here.
        PrayerEnded?.Invoke(this, new PrayerEventArgs());

        // Quiet hours that began during the buffer keep their mode; the monitor resumes music
        // when they end.
        if (_currentMode == SystemMode.QuietHours) return;

        // The flag is not cleared here; the next prayer handler sets it again.
        if (_resumeBackgroundAfterPrayer)
        {
            if (_currentPlaylistItems == null || !_currentPlaylistItems.Any())
            {
                ChangeMode(SystemMode.Stopped);
                StatusMessage?.Invoke(this, "No background tracks to resume");
                return;
            }

            // The mode must change before PlayBackgroundMusicAsync is called below, because that
            // method refuses to start while the mode is still Prayer.
            ChangeMode(SystemMode.BackgroundMusic);

            // A zero TotalDuration means no track is loaded, so there is nothing to fade in.
            if (_backgroundEngine.State == PlaybackState.Paused &&
                _backgroundEngine.TotalDuration > TimeSpan.Zero)
            {
                await _backgroundEngine.FadeInAsync(fadeInSeconds);
            }

            // This covers engines that were stopped, or in which the fade-in did not start
            // playback; the current track then restarts from the beginning.
            if (_backgroundEngine.State != PlaybackState.Playing &&
                _backgroundEngine.State != PlaybackState.FadingIn)
            {
                await PlayBackgroundMusicAsync();
            }

            await _loggingService.LogAsync(LogEventType.BackgroundResume, "Background music resumed");
            StatusMessage?.Invoke(this, "Background music resumed");
        }
        else
        {
            ChangeMode(SystemMode.Stopped);
            StatusMessage?.Invoke(this, "System ready");
        }
    }
    catch (Exception ex)
    {
        await _loggingService.LogAsync(LogEventType.Error, $"Error resuming after prayer: {ex.Message}");
    }
}
        private void OnSystemMonitorTick(object state)
        {
            // Once disposed, or with quiet hours turned off, ticks do nothing, so an active
            // QuietHours mode is not left through this path.
            if (_isDisposed || !_quietHoursEnabled) return;

            bool inQuietHours = IsInQuietHours();

            // ── Entering Quiet Hours ──
            if (inQuietHours && _currentMode != SystemMode.QuietHours)
            {
                // Only the engine tied to the current mode is stopped; the stop is full rather
                // than a pause, so a position kept for resuming is lost.
                if (_currentMode == SystemMode.BackgroundMusic || _currentMode == SystemMode.WaitingForPrayer)
                    _backgroundEngine.Stop();
                else if (_currentMode == SystemMode.Prayer)
                    _prayerEngine.Stop();

                ChangeMode(SystemMode.QuietHours);
                StatusMessage?.Invoke(this, "Entered Quiet Hours - Playback stopped");
                // The logging task is discarded because the timer callback is synchronous.
                _ = _loggingService.LogAsync(LogEventType.Info, "Entered Quiet Hours");
            }
            // ── Exiting Quiet Hours ──
            else if (!inQuietHours && _currentMode == SystemMode.QuietHours)
            {
                // The mode leaves QuietHours before the resume task runs, because
                // PlayBackgroundMusicAsync refuses to start in QuietHours.
                ChangeMode(SystemMode.Stopped);
                StatusMessage?.Invoke(this, "Exited Quiet Hours");
                _ = _loggingService.LogAsync(LogEventType.Info, "Exited Quiet Hours");

                // Optionally auto-resume background music
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var settings = await LoadSettingsAsync();
                        if (settings.GetValueOrDefault("AutoStartPlayback", "true") == "true")
                        {
                            await PlayBackgroundMusicAsync();
                        }
                    }
                    catch { /* ignore */ }
                });
            }
        }

        private bool IsInQuietHours()
        {
            var now = QatarNow().TimeOfDay;
            // Example for a same-day window of 13:00-15:00: 14:00 is inside and 15:00 is not,
            // because the end is exclusive.
            if (_quietHoursStart < _quietHoursEnd)
            {
                return now >= _quietHoursStart && now < _quietHoursEnd;
            }
            else
            {
                // Example for a window past midnight of 21:30-06:30: 23:00 is inside because it is
                // at or after the start, 05:00 is inside because it is before the end, and 12:00
                // is outside.
                return now >= _quietHoursStart || now < _quietHoursEnd;
            }
        }

        private void ShufflePlaylist()
        {
            var random = new Random();
            // Each item is sorted by a random key drawn once, which produces a random order of the
            // loaded items.
            _currentPlaylistItems = _currentPlaylistItems.OrderBy(x => random.Next()).ToList();
        }

        private async Task<Dictionary<string, string>> LoadSettingsAsync()
        {
            // Use fresh context for settings to avoid threading issues
            using var context = new HotelBGMContext();
            // Every call reads the full Settings table, so changes take effect at the next prayer
            // or tick without a restart.
            var settings = await context.Settings.ToListAsync();
            // Duplicate SettingKey values make ToDictionary throw ArgumentException. Null values
            // become "", which fails the "true" checks and makes int.Parse throw.
            return settings.ToDictionary(s => s.SettingKey, s => s.SettingValue ?? string.Empty);
        }

        public async Task<PrayerSchedule?> GetNextPrayerAsync()
        {
            // Delegates to the scheduler instance started by StartSystemAsync.
            return await _prayerScheduler.GetNextPrayerAsync();
        }

        private void ChangeMode(SystemMode newMode)
        {
            // Events fire only on a real change. Handlers run synchronously on the calling thread,
            // which may be a timer or thread-pool thread.
            if (_currentMode != newMode)
            {
                var oldMode = _currentMode;
                _currentMode = newMode;
                ModeChanged?.Invoke(this, new SystemModeChangedEventArgs(oldMode, newMode));
            }
        }

        // ── IDisposable ───────────────────────────────────────────────────────

        public void Dispose()
        {
            if (_isDisposed) return;
            // The flag is set first, so OnSystemMonitorTick returns early even if a tick is
            // already queued.
            _isDisposed = true;

            _prayerScheduler?.Dispose();
            _backgroundEngine?.Dispose();
            _prayerEngine?.Dispose();
            _systemMonitorTimer?.Dispose();
        }

        // --- Qatar Time ---
        // Qatar/Gulf Standard Time: UTC+3, no daylight-saving time.
        private static readonly TimeZoneInfo QatarTz = GetQatarTimeZone();

        private static DateTime QatarNow()
        {
            // DateTime.Now has Local kind, so ConvertTime uses the machine's zone as the source
            // and the result does not depend on how the system clock's zone is set.
            return TimeZoneInfo.ConvertTime(DateTime.Now, QatarTz);
        }

        private static TimeZoneInfo GetQatarTimeZone()
        {
            try
            {
                // FindSystemTimeZoneById throws TimeZoneNotFoundException when an id is missing.
                // The Windows id is tried first, then the IANA id used on other platforms.
                return TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time"); // Qatar
            }
            catch
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("Asia/Qatar");
                }
                catch
                {
                    // Fallback: custom UTC+3 zone
                    return TimeZoneInfo.CreateCustomTimeZone(
                        "Qatar Custom", TimeSpan.FromHours(3),
                        "Arabia Standard Time (Qatar)", "Arabia Standard Time");
                }
            }
        }
    }

    // ── Event Args ────────────────────────────────────────────────────────────

    public class SystemModeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Captured before ChangeMode overwrites the field, so handlers can react to specific
        /// transitions such as Prayer to BackgroundMusic.
        /// </summary>
        public SystemMode OldMode { get; }
        public SystemMode NewMode { get; }

        public SystemModeChangedEventArgs(SystemMode oldMode, SystemMode newMode)
        {
            OldMode = oldMode;
            NewMode = newMode;
        }
    }

    public class TrackChangedEventArgs : EventArgs
    {
        public Track Track { get; set; }
    }

    public class PrayerEventArgs : EventArgs
    {
        /// <summary>
        /// Null in the PrayerEnded event, which is raised with an empty argument object.
        /// </summary>
        public PrayerType PrayerType { get; set; }
    }

    // Extension methods for PlaybackManager to support scheduling
    public static class PlaybackManagerExtensions
    {
        /// <summary>
        /// Creates and disposes its own scheduler for each call, so the result is independent of
        /// the manager's running scheduler.
        /// </summary>
        public static async Task<PrayerSchedule?> GetNextPrayerAsync(this PlaybackManager manager)
        {
            using var scheduler = new PrayerSchedulerService();
            return await scheduler.GetNextPrayerAsync();
        }
    }
}
