/*
 * Polls on a thread-pool timer every ten seconds and raises AutoCloseTimeReached when the
 * wall-clock hour and minute equal the configured AutoCloseTime, as long as AutoCloseEnabled is
 * on. Each tick opens its own database context to read both settings. A per-minute guard lets only
 * one tick in each minute go on to the settings. Start must be called before any check runs, and
 * Dispose stops the timer and makes later callbacks return at once. Failures inside a check go out
 * through ErrorOccurred instead of propagating.
 */
using System;
using System.Threading;
using HotelBGMPlayer.Data;
using Microsoft.EntityFrameworkCore;

namespace HotelBGMPlayer.Services
{
    public class ApplicationSchedulerService : IDisposable
    {
        /// <summary>
        /// Null while stopped; Start uses this to ignore repeated calls, so only one timer exists
        /// at a time.
        /// </summary>
        private Timer? _checkTimer;
        private bool _isDisposed = false;
        /// <summary>
        /// Holds the minute, with seconds zeroed, of the last tick that passed the guard, so the
        /// event fires once rather than up to six times per matching minute.
        /// </summary>
        private DateTime? _lastCheckedMinute = null;

        public event EventHandler? AutoCloseTimeReached;
        public event EventHandler<string>? ErrorOccurred;

        public void Start()
        {
            if (_checkTimer != null) return;

            // Due time zero runs the first check at once, then every ten seconds.
            _checkTimer = new Timer(CheckScheduledTimes, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }

        public void Stop()
        {
            _checkTimer?.Dispose();
            _checkTimer = null;
        }

        /// <summary>
        /// Declared async void to fit the timer callback signature, and the try block reports
        /// failures through an event.
        /// </summary>
        private async void CheckScheduledTimes(object? state)
        {
            if (_isDisposed) return;

            try
            {
                // Use a context that is local to this execution
                using (var context = new HotelBGMContext())
                {
                    var now = DateTime.Now;
                    // Example: 14:37:52 becomes 14:37:00, so ticks at :02 through :52 share one
                    // key.
                    var currentMinute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

                    // Only check once per minute
                    if (_lastCheckedMinute.HasValue && _lastCheckedMinute.Value == currentMinute) return;
                    _lastCheckedMinute = currentMinute;

                    // Check if auto close is enabled
                    var autoCloseEnabled = await context.Settings.FindAsync("AutoCloseEnabled");
                    // Only the exact lowercase string "true" enables closing; "True" or a missing
                    // row does not.
                    if (autoCloseEnabled == null || autoCloseEnabled.SettingValue != "true") return;

                    var autoCloseTime = await context.Settings.FindAsync("AutoCloseTime");
                    
                    if (autoCloseTime != null && !string.IsNullOrEmpty(autoCloseTime.SettingValue))
                    {
                        // A value such as "23:30" parses, and an unparsable value is skipped
                        // without any error.
                        if (TimeSpan.TryParse(autoCloseTime.SettingValue, out var scheduledTime))
                        {
                            // Check if current time matches scheduled time (within 1 minute)
                            var currentTime = new TimeSpan(now.Hour, now.Minute, 0);
                            // Days and seconds in the setting are dropped, so "23:30:45" matches
                            // the whole 23:30 minute.
                            var scheduledHourMin = new TimeSpan(scheduledTime.Hours, scheduledTime.Minutes, 0);
                            
                            if (currentTime == scheduledHourMin)
                            {
                                AutoCloseTimeReached?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, "Error checking scheduled times: " + ex.Message);
            }
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            Stop();
        }
    }
}
