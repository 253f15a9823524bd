/*
 * Presents the player's state to a WPF view as bindable properties: status text and color, current
 * track and position, a next-prayer countdown and a list of the fifty newest messages. Commands
 * pass straight through to PlaybackManager. The constructor leaves the services unset, so
 * Initialize must run before the one-second DispatcherTimer, the event handlers or the commands do
 * anything. Manager events are marshalled onto the UI dispatcher before any property changes. The
 * next prayer is cached and fetched again once it has passed, or at the top of a minute when none
 * is known.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;

namespace HotelBGMPlayer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Assigned in Initialize and disposed along with the playback manager in Dispose.
        /// </summary>
        private HotelBGMContext _context;
        private PlaybackManager _playbackManager;
        private LoggingService _loggingService;
        
        // Status properties
        [ObservableProperty]
        private string _statusText = "System Ready";
        
        [ObservableProperty]
        private System.Windows.Media.Color _systemStatusColor = System.Windows.Media.Colors.Gray;
        
        // Track info
        [ObservableProperty]
        private string _currentTrackName = "No Track Playing";
        
        [ObservableProperty]
        private string _currentPlaylistName = "No Playlist";
        
        [ObservableProperty]
        private string _currentPosition = "00:00";
        
        [ObservableProperty]
        private string _totalDuration = "00:00";
        
        // Next prayer info
        [ObservableProperty]
        private string _nextPrayerText = "Calculating...";
        
        // Recent logs
        public ObservableCollection<string> RecentLogs { get; } = new();
        
        // Timer for updates
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Cached result of GetNextPrayerAsync; each tick reads it for both countdowns, and
        /// RefreshNextPrayer replaces it.
        /// </summary>
        private PrayerSchedule? _nextPrayer;
        
        [ObservableProperty]
        private bool _isWaitingForPrayer;
        
        [ObservableProperty]
        private string _waitingForPrayerCountdown = "00:00";

        /// <summary>
        /// The null! assignments keep the fields null until Initialize runs, which the null checks
        /// in the update methods and commands rely on.
        /// </summary>
        public MainViewModel()
        {
            // Initialize services as null (will be set via Initialize method)
            _context = null!;
            _loggingService = null!;
            _playbackManager = null!;
            
            // Initialize timer
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
        }

        /// <summary>
        /// Call once: every call adds the event handlers and the tick handler again, which would
        /// double each status message and log line.
        /// </summary>
        public void Initialize(HotelBGMContext context, PlaybackManager playbackManager, LoggingService loggingService)
        {
            _context = context;
            _playbackManager = playbackManager;
            _loggingService = loggingService;

            // Subscribe to playback manager events
            _playbackManager.StatusMessage += (s, msg) =>
            {
                // Invoke blocks the raising thread until the UI thread has applied the update.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    StatusText = msg;
                    AddToLog(msg);
                });
            };

            _playbackManager.TrackChanged += (s, e) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentTrackName = e.Track.DisplayName;
                    // The playlist name comes from the manager's current state and falls back to
                    // the placeholder when there is none.
                    CurrentPlaylistName = _playbackManager.CurrentPlaylist?.Name ?? "No Playlist";
                });
            };

            _playbackManager.ModeChanged += (s, e) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The waiting flag also switches on the extra countdown in OnTimerTick.
                    IsWaitingForPrayer = e.NewMode == SystemMode.WaitingForPrayer;
                    
                    if (e.NewMode == SystemMode.Prayer)
                    {
                        SystemStatusColor = System.Windows.Media.Colors.Orange;
                    }
                    else if (e.NewMode == SystemMode.BackgroundMusic)
                    {
                        SystemStatusColor = System.Windows.Media.Colors.Green;
                    }
                    else if (e.NewMode == SystemMode.WaitingForPrayer)
                    {
                        SystemStatusColor = System.Windows.Media.Colors.Gold;
                    }
                    else
                    {
                        SystemStatusColor = System.Windows.Media.Colors.Gray;
                    }
                });
            };

            // Setup timer
            _timer.Tick += OnTimerTick;
            // Ticks begin before the first prayer fetch completes, so "No upcoming prayers" can
            // show briefly.
            _timer.Start();

            // Initial load
            RefreshNextPrayer();

            // Initialize playback display after a short delay to ensure everything is loaded
            Task.Run(async () =>
            {
                await Task.Delay(1000);
                // Position properties feed the bound view, so the read is sent back to the UI
                // thread instead of running on the pool thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() => UpdatePlaybackPosition());
            });

            AddToLog("System initialized");
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Update prayer countdown
            UpdatePrayerCountdown();
            
            // Update playback position
            UpdatePlaybackPosition();
            
            // Update waiting countdown
            if (IsWaitingForPrayer && _nextPrayer != null)
            {
                var now = DateTime.Now;
                // Example: the schedule's date at midnight plus a 13:15 start time gives 13:15 on
                // that day.
                var prayerTime = _nextPrayer.Date.Add(_nextPrayer.StartTime);
                var countdown = prayerTime - now;
                
                if (countdown.TotalSeconds > 0)
                {
                    // The mm:ss format drops hours, so 1 h 5 min 30 s remaining shows as 05:30.
                    WaitingForPrayerCountdown = countdown.ToString(@"mm\:ss");
                }
                else
                {
                    WaitingForPrayerCountdown = "00:00";
                }
            }
        }

        /// <summary>
        /// Async void lets timer code start it without awaiting; whichever overlapping call
        /// finishes last sets _nextPrayer, and any exception becomes the prayer text.
        /// </summary>
        private async void RefreshNextPrayer()
        {
            try
            {
                _nextPrayer = await _playbackManager.GetNextPrayerAsync();
                UpdatePrayerCountdown();
            }
            catch (Exception)
            {
                NextPrayerText = "Error loading schedule";
            }
        }

        private void UpdatePrayerCountdown()
        {
            if (_playbackManager == null) return;
            
            if (_nextPrayer == null)
            {
                NextPrayerText = "No upcoming prayers";
                // Try refresh every minute if no prayer found
                if (DateTime.Now.Second == 0)
                {
                    RefreshNextPrayer();
                }
                return;
            }

            var now = DateTime.Now;
            var prayerTime = _nextPrayer.Date.Add(_nextPrayer.StartTime);
            
            // Every tick after the start time starts another fetch until a later prayer comes
            // back.
            if (prayerTime < now)
            {
                // Refresh when prayer time has passed
                RefreshNextPrayer();
                return;
            }

            var remaining = prayerTime - now;
            // Shows the prayer name with the time left on the next line; for example, 1 h 2 min 3
            // s left gives -01:02:03, and the hh format drops whole days.
            NextPrayerText = $"{_nextPrayer.PrayerType.Name}\n-{remaining:hh\\:mm\\:ss}";
        }

        private void UpdatePlaybackPosition()
        {
            if (_playbackManager == null) return;
            
            // Exceptions from the engine are swallowed, so the display keeps its last values.
            try
            {
                var engine = _playbackManager.BackgroundEngine;
                var state = engine.State;
                var currentPos = engine.CurrentPosition;
                var totalDur = engine.TotalDuration;
                
                // Values change only while playing, so pausing freezes the last position and
                // duration shown.
                if (state == PlaybackState.Playing)
                {
                    CurrentPosition = currentPos.ToString(@"mm\:ss");
                    TotalDuration = totalDur.ToString(@"mm\:ss");
                }
            }
            catch (Exception)
            {
            }
        }

        private void AddToLog(string message)
        {
            // Invoke runs at once when already on the UI thread, as from the StatusMessage
            // handler, so entries appear immediately on either path.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                RecentLogs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
                // The newest entry sits at index 0, and dropping the last item keeps the list at
                // fifty.
                if (RecentLogs.Count > 50)
                {
                    RecentLogs.RemoveAt(RecentLogs.Count - 1);
                }
            });
        }

        [RelayCommand]
        private async Task StartSystem()
        {
            if (_playbackManager == null) return;
            await _playbackManager.StartSystemAsync();
        }

        [RelayCommand]
        private async Task StopSystem()
        {
            if (_playbackManager == null) return;
            await _playbackManager.StopSystemAsync();
        }

        [RelayCommand]
        private async Task PlayPause()
        {
            if (_playbackManager == null) return;
            
            // Any state other than Playing, such as paused or stopped, goes to
            // PlayBackgroundMusicAsync.
            if (_playbackManager.BackgroundEngine.State == PlaybackState.Playing)
            {
                _playbackManager.PauseBackgroundMusic();
            }
            else
            {
                await _playbackManager.PlayBackgroundMusicAsync();
            }
        }

        [RelayCommand]
        private void NextTrack()
        {
            if (_playbackManager == null) return;
            _playbackManager.NextTrack();
        }

        [RelayCommand]
        private void PreviousTrack()
        {
            if (_playbackManager == null) return;
            _playbackManager.PreviousTrack();
        }

        /// <summary>
        /// The timer stops first, so the tick handler does not read the manager after it is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _playbackManager.Dispose();
            _context.Dispose();
        }
    }
}
