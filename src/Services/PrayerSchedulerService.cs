/*
 * Polls the database every ten seconds for enabled prayer schedules and raises events when a
 * prayer's start minute arrives or is the configured buffer of minutes away, with every clock
 * reading converted to the Qatar time zone. Start creates the timer. Its callback loads today's
 * and tomorrow's schedules, reads the buffer setting and compares minute-truncated times. Each
 * minute is handled once because the callback remembers the last minute it processed. When a
 * prayer is due, its default prayer audio is looked up and carried in the event args, while
 * GetNextPrayerAsync answers on demand and Dispose stops the timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;

namespace HotelBGMPlayer.Services
{
    public class PrayerSchedulerService : IDisposable
    {
        /// <summary>
        /// Resolved once when the type is first used and shared by every instance.
        /// </summary>
        private static readonly TimeZoneInfo QatarTz = GetQatarTimeZone();
        private static DateTime QatarNow()
        {
            // ConvertTime treats a local DateTime as machine-local time, so the result is Qatar
            // wall-clock time whatever zone the host is set to.
            return TimeZoneInfo.ConvertTime(DateTime.Now, QatarTz);
        }
        private static DateTime QatarToday()
        {
            return QatarNow().Date;
        }
        /// <summary>
        /// Time zone ids differ by platform, so the Windows id is tried first, then the IANA id.
        /// The last resort is a fixed UTC+3 zone with no adjustment rules.
        /// </summary>
        private static TimeZoneInfo GetQatarTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
            }
            catch
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("Asia/Qatar");
                }
                catch
                {
                    return TimeZoneInfo.CreateCustomTimeZone("Qatar Custom", TimeSpan.FromHours(3), "Arabia Standard Time (Qatar)", "Arabia Standard Time");
                }
            }
        }
        private Timer? _checkTimer;
        private bool _isDisposed;
        /// <summary>
        /// Minute handled by the previous callback, seconds zeroed; null until the first tick.
        /// </summary>
        private DateTime? _lastCheckedMinute;

        public event EventHandler<PrayerTimeEventArgs>? PrayerTimeReached;
        public event EventHandler<PrayerSchedule>? PrayerApproaching;
        public event EventHandler<string>? ErrorOccurred;

        public void Start()
        {
            // Calling Start again while running keeps the existing timer; after Stop a new one is
            // created.
            if (_checkTimer != null) return;

            // A zero due time fires the first check immediately. The 10-second period samples each
            // minute about six times, and the minute guard reduces that to one pass.
            _checkTimer = new Timer(CheckPrayerTimes, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }

        public void Stop()
        {
            _checkTimer?.Dispose();
            _checkTimer = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread for every tick; failures inside the try are reported
        /// through ErrorOccurred rather than thrown.
        /// </summary>
        private async void CheckPrayerTimes(object? state)
        {
            if (_isDisposed) return;

            try
            {
                using var context = new HotelBGMContext();
                var now = QatarNow();
                // Seconds are dropped so ticks at 12:05:03 and 12:05:53 both yield 12:05:00 and
                // the second returns early.
                var nowMinute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
                if (_lastCheckedMinute.HasValue && _lastCheckedMinute.Value == nowMinute)
                {
                    return; // avoid processing same minute multiple times
                }
                // Recorded before the queries run, so if they throw, that minute is not processed
                // again on later ticks.
                _lastCheckedMinute = nowMinute;
                var today = now.Date;

                // Get today's schedules, and tomorrow's for an approaching check past midnight
                var tomorrow = today.AddDays(1);
                // Tomorrow's rows are needed only for the approaching check when the buffer
                // reaches past midnight.
                var prayerSchedules = await context.PrayerSchedules
                    .Include(ps => ps.PrayerType)
                    .Where(ps => (ps.Date == today || ps.Date == tomorrow) && ps.Enabled)
                    .ToListAsync();

                // Get buffer time setting
                var bufferSetting = await context.Settings.FindAsync("BufferBeforePrayerMinutes");
                // Defaults to 3 when the setting row is missing or its value is not an integer.
                var bufferMinutes = 3;
                if (bufferSetting != null && int.TryParse(bufferSetting.SettingValue, out var buffer))
                    bufferMinutes = buffer;

                foreach (var schedule in prayerSchedules)
                {
                    // Seconds in StartTime are ignored, so a 05:12:30 schedule is matched at
                    // minute 05:12.
                    var prayerTime = new TimeSpan(schedule.StartTime.Hours, schedule.StartTime.Minutes, 0);
                    
                    // Check if it's time for the prayer
                    var nowMinuteSpan = new TimeSpan(now.Hour, now.Minute, 0);

                    // Check if approaching prayer (buffer time before)
                    var bufferTime = nowMinuteSpan.Add(TimeSpan.FromMinutes(bufferMinutes));
                    var bufferDate = today;
                    // Wraps past midnight: at 23:58 with a 3-minute buffer the target becomes
                    // 00:01 of tomorrow's schedule.
                    if (bufferTime.TotalDays >= 1) { bufferTime = bufferTime.Subtract(TimeSpan.FromDays(1)); bufferDate = tomorrow; }

                    // With a 3-minute buffer at 04:57, a prayer starting at 05:00 today raises
                    // PrayerApproaching; the minute guard keeps it to one event.
                    if (prayerTime == bufferTime && schedule.Date == bufferDate)
                    {
                        PrayerApproaching?.Invoke(this, schedule);
                    }

                    // Only today's rows can be due; tomorrow's rows serve the approaching check
                    // alone.
                    if (prayerTime == nowMinuteSpan && schedule.Date == today)
                    {
                        // Get prayer audio settings
                        var prayerAudio = await context.PrayerAudios
                            .Include(pa => pa.Track)
                            .FirstOrDefaultAsync(pa => pa.PrayerTypeId == schedule.PrayerTypeId && pa.IsDefault);

                        // With no default audio for the prayer type, no event is raised for that
                        // prayer.
                        if (prayerAudio != null)
                        {
                            PrayerTimeReached?.Invoke(this, new PrayerTimeEventArgs
                            {
                                PrayerType = schedule.PrayerType,
                                Schedule = schedule,
                                AudioTrack = prayerAudio.Track,
                                VolumePercent = prayerAudio.VolumePercent
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message reaches subscribers.
                ErrorOccurred?.Invoke(this, $"Error checking prayer times: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the earliest enabled schedule strictly later than the current time today, else the
        /// earliest enabled one tomorrow, else null. The comparison includes seconds, so a prayer
        /// whose start equals the current time is skipped.
        /// </summary>
        public async Task<PrayerSchedule?> GetNextPrayerAsync()
        {
            using var context = new HotelBGMContext();
            var now = QatarNow();
            var currentTime = now.TimeOfDay;
            var today = now.Date;

            // Try to find in today's schedule
            var nextPrayer = await context.PrayerSchedules
                .Include(ps => ps.PrayerType)
                .Where(ps => ps.Date == today && ps.Enabled && ps.StartTime > currentTime)
                .OrderBy(ps => ps.StartTime)
                .FirstOrDefaultAsync();

            if (nextPrayer != null) return nextPrayer;

            // Otherwise take the first prayer of tomorrow
            var tomorrow = today.AddDays(1);
            nextPrayer = await context.PrayerSchedules
                .Include(ps => ps.PrayerType)
                .Where(ps => ps.Date == tomorrow && ps.Enabled)
                .OrderBy(ps => ps.StartTime)
                .FirstOrDefaultAsync();

            return nextPrayer;
        }

        /// <summary>
        /// The flag is set before stopping so callbacks already queued return at their first check;
        /// repeat calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            Stop();
        }
    }

    /// <summary>
    /// Data passed with PrayerTimeReached; the scheduler fills every property, hence the
    /// null-forgiving initializers.
    /// </summary>
    public class PrayerTimeEventArgs : EventArgs
    {
        public PrayerType PrayerType { get; set; } = null!;
        public PrayerSchedule Schedule { get; set; } = null!;
        public Track AudioTrack { get; set; } = null!;
        public int VolumePercent { get; set; }
    }
}
