/*
 * Builds the application's services when the main window is created and releases them when it
 * closes. The constructor creates one database context, which the logging service, the playback
 * manager and the view model all share. It also starts prayer sync and the application scheduler.
 * Playback starts in the Loaded event, so the window is shown first. A five-second dispatcher
 * timer asks the playback manager for the next prayer and puts it in the title bar. Menu handlers
 * open each tool window as a modal dialog owned by this window, and the scheduler's auto-close
 * event shuts the whole application down.
 */
using HotelBGMPlayer.Services;
using HotelBGMPlayer.ViewModels;
using HotelBGMPlayer.Data;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace HotelBGMPlayer.Views
{
    public partial class MainWindow : Window
    {
        private PrayerSyncManager? _syncManager;
        private PlaybackManager? _playbackManager;
        private ApplicationSchedulerService? _appScheduler;
        /// <summary>
        /// Several services share this one context, and OnClosed disposes it, so nothing may use it
        /// after the window closes.
        /// </summary>
        private HotelBGMContext _context;

        public MainWindow()
        {
            InitializeComponent();
            
            _context = new HotelBGMContext();
            var loggingService = new LoggingService(_context);

            // Initialize prayer sync manager
            _syncManager = new PrayerSyncManager();
            _syncManager.StartAutoSync();

            // Initialize bridge with logging
            _playbackManager = new PlaybackManager(_context, loggingService);
            
            // Initialize Application Scheduler Service
            _appScheduler = new ApplicationSchedulerService();
            _appScheduler.AutoCloseTimeReached += OnAutoCloseTimeReached;
            _appScheduler.Start();

            // Initialize ViewModel with context and playback manager
            if (DataContext is MainViewModel viewModel)
            {
                // This runs only when the XAML has already set DataContext to a MainViewModel.
                // Otherwise the view model is never given its context or services.
                viewModel.Initialize(_context, _playbackManager, loggingService);
            }
            
            // Start the background player automatically when opened
            Loaded += async (s, e) => 
            {
                try 
                {
                    // If this fails, the user sees a message box and the window stays open.
                    // Nothing tries to start playback again.
                    await _playbackManager.StartSystemAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error starting playback system: " + ex.Message + "\n\nCheck audio device and database connection.", 
                                    "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            
            // Refresh status every 5 seconds
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += async (s, e) => 
            {
                try 
                {
                    // Exceptions are swallowed so that one failed poll does not stop later ticks.
                    // The title then keeps its previous text.
                    await UpdateStatusAsync();
                }
                catch { }
            };
            timer.Start();
        }

        private void ManagePlaylists_Click(object sender, RoutedEventArgs e)
        {
            var window = new PlaylistWindow();
            window.Owner = this;
            // ShowDialog blocks until the child window closes, and Owner keeps the child centred
            // on and above this window.
            window.ShowDialog();
        }
        
        private void PrayerSettings_Click(object sender, RoutedEventArgs e)
        {
            var window = new PrayerSettingsWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private void PrayerSchedule_Click(object sender, RoutedEventArgs e)
        {
            var window = new PrayerScheduleWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private void SystemSettings_Click(object sender, RoutedEventArgs e)
        {
            var window = new SystemSettingsWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private void ViewLogs_Click(object sender, RoutedEventArgs e)
        {
            var window = new ViewLogsWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var window = new AboutWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private async Task UpdateStatusAsync()
        {
            if (_playbackManager == null) return;

            var nextPrayer = await _playbackManager.GetNextPrayerAsync();
            if (nextPrayer != null)
            {
                // The escaped colon prints hours and minutes, for example "Next: Fajr @ 05:12".
                Title = $"Hotel BGM Player - Next: {nextPrayer.PrayerType.Name} @ {nextPrayer.StartTime:hh\\:mm}";
            }
            else
            {
                Title = "Hotel BGM Player - No upcoming prayers found";
            }
        }

        private void OnAutoCloseTimeReached(object? sender, EventArgs e)
        {
            // Auto-close timer fired - shutdown the application cleanly
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The event is handled through Dispatcher.Invoke, so Shutdown runs on the UI
                // thread whichever thread raised it.
                Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// The view model is disposed first, then the services, and the shared context last, after
        /// the playback manager that uses it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 1. Dispose ViewModel
            if (DataContext is IDisposable viewModel)
            {
                viewModel.Dispose();
            }
            
            // 2. Dispose the services and context owned by this window
            _playbackManager?.Dispose();
            _syncManager?.Dispose();
            _appScheduler?.Dispose();
            _context?.Dispose();
            
            base.OnClosed(e);
        }
    }
}
