/*
 * Keeps prayer schedules in the database filled for a rolling window of days, and rewrites a
 * single day's rows on request. Times are fetched from _moiService, with a fallback to times
 * computed locally for fixed coordinates. StartAutoSync launches RunSyncLoop on the thread pool.
 * Each run reads settings, syncs every day in the window that has no rows, finds the next
 * configured daily slot in Qatar time and arms a one-shot timer for the following run, so runs
 * chain rather than repeat on a period. A semaphore lets one run execute at a time, and _stopped
 * ends the chain. SyncTodayAsync and SyncDateAsync both match fetched keys to active prayer types
 * by normalized name and replace the day's rows in one save.
 */
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace HotelBGMPlayer.Services
{
    public class PrayerSyncManager : IDisposable
    {
        /// <summary>
        /// Resolved once per type with the same Windows-id, IANA-id, fixed-offset fallback order as
        /// the scheduler service.
        /// </summary>
        private static readonly TimeZoneInfo QatarTz = GetQatarTimeZone();
        private static DateTime QatarNow()
        {
            return TimeZoneInfo.ConvertTime(DateTime.Now, QatarTz);
        }
        private static DateTime QatarToday()
        {
            return QatarNow().Date;
        }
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
        /// <summary>
        /// One-shot timer that starts the next run; replaced at the end of every run.
        /// </summary>
        private Timer? _timer;
        private readonly QatarMoiService _moiService;
        /// <summary>
        /// Count of one, so at most one RunSyncLoop body executes at a time.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        // Set by Stop, so a run still in progress schedules no next run.
        private volatile bool _stopped;

        public PrayerSyncManager()
        {
            _moiService = new QatarMoiService();
        }

        public void StartAutoSync()
        {
            // Disposes any armed timer so a restart does not leave an older chain pending
            // alongside the new run.
            _timer?.Dispose();
            _stopped = false;
            
            // Run immediately on start (async fire-and-forget)
            _ = Task.Run(async () => await RunSyncLoop());
        }

        private async Task RunSyncLoop()
        {
            // Acquire lock to prevent overlapping runs
            if (!await _syncLock.WaitAsync(0)) return;  // pre-lock skip

            try
            {
                // Used unchanged if anything below throws before a delay is computed.
                var delay = TimeSpan.FromHours(1); // Default safety

                try
                {
                    // 1. Load Settings
                    using var context = new HotelBGMContext();
                    
                    // All settings are read once; GetSetting searches this list in memory and
                    // returns the default for a missing key or null value.
                    var settings = await context.Settings.ToListAsync();
                    string GetSetting(string key, string defaultValue) => 
                        settings.FirstOrDefault(s => s.SettingKey == key)?.SettingValue ?? defaultValue;

                    // 2. Check Enabled
                    bool enabled = bool.Parse(GetSetting("AutoSyncEnabled", "true"));
                    if (!enabled)
                    {
                        // While disabled, the setting is rechecked hourly, so re-enabling takes
                        // effect within an hour.
                        delay = TimeSpan.FromHours(1);
                    }
                    else
                    {
                        // 3. Load Config
                        int daysAhead = int.TryParse(GetSetting("AutoSyncDaysAhead", "7"), out int d) ? d : 7;
                        var autoSyncTimes = new List<TimeSpan>();
                        // Up to five daily slots. Only slot 1 has a default, so unset, blank or
                        // unparsable slots are skipped, and a stored "14:30" becomes 14 hours 30
                        // minutes.
                        for (int i = 1; i <= 5; i++)
                        {
                            string timeStr = GetSetting($"AutoSyncTime{i}", i == 1 ? "02:00" : ""); // Default only on first usage
                            if (!string.IsNullOrWhiteSpace(timeStr) && TimeSpan.TryParse(timeStr, out var ts))
                            {
                                autoSyncTimes.Add(ts);
                            }
                        }
                        
                        if (autoSyncTimes.Count == 0) autoSyncTimes.Add(TimeSpan.FromHours(2)); // Fallback
                        // Sorting lets FirstOrDefault return the earliest later slot and makes
                        // index 0 the earliest slot of the day.
                        autoSyncTimes.Sort();

                        // 4. Perform Watchdog / Catchup Sync
                        // Fill the entire rolling window (Today + daysAhead)
                        int syncedCount = 0; // track how many days we had to re-sync
                        var today = QatarToday();
                        // The window starts today, so daysAhead 7 covers today and the next six
                        // days.
                        for (int i = 0; i < daysAhead; i++)
                        {
                            var targetDate = today.AddDays(i);

                            // Skip days that already have schedules
                            using (var ctx = new HotelBGMContext())
                            {
                                // Any row for the date counts as present, so a day with only some
                                // prayers stored is not refetched here.
                                if (await ctx.PrayerSchedules.AnyAsync(ps => ps.Date == targetDate))
                                    continue;
                            }

                            // Missing date → download fresh data; a day that fails is logged and
                            // the rest of the window still syncs.
                            try
                            {
                                await SyncDateAsync(targetDate);
                                syncedCount++;
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged through a new context, and the loop
                                // continues with the next day.
                                using var ctxError = new HotelBGMContext();
                                await new LoggingService(ctxError).LogAsync(LogEventType.Error, $"Auto-sync failed for {targetDate:yyyy-MM-dd}: {ex.Message}");
                            }
                        }

                        // log how many days were recovered (if any)
                        if (syncedCount > 0)
                        {
                            try
                            {
                                using var ctxLog = new HotelBGMContext();
                                // Timestamp is machine-local time while the date in Details is the
                                // Qatar date.
                                ctxLog.PlaybackLogs.Add(new PlaybackLog
                                {
                                    Timestamp = DateTime.Now,
                                    EventType = LogEventType.Info,
                                    Details = $"Auto-synced prayer times for {syncedCount} days (starting from {today:yyyy-MM-dd})"
                                });
                                await ctxLog.SaveChangesAsync();
                            }
                            catch (Exception)
                            {
                                // Logging is best-effort
                            }
                        }

                        // 5. Calculate NEXT Run Time
                        var now = QatarNow();
                        var timeOfDay = now.TimeOfDay;

                        // Find next slot (Assuming all slots are Daily Syncs)
                        var nextSlot = autoSyncTimes.FirstOrDefault(t => t > timeOfDay);
                        DateTime nextRun;

                        // FirstOrDefault yields a zero TimeSpan when no slot is later, which
                        // routes to tomorrow's first slot.
                        if (nextSlot != default) // Found later today
                        {
                            nextRun = now.Date.Add(nextSlot);
                        }
                        else // Must look at tomorrow's first slot
                        {
                            nextRun = now.Date.AddDays(1).Add(autoSyncTimes[0]);
                        }
                        
                        // Both values are Qatar wall-clock times on the same zone, so their
                        // difference is the wait.
                        delay = nextRun - now;
                        if (delay.TotalMilliseconds < 0) delay = TimeSpan.FromMinutes(1); // Immediate safety
                    }
                }
                catch (Exception)
                {
                    // Fallback if DB fails: retry in 1 hour
                    delay = TimeSpan.FromHours(1);
                }

                // 6. Schedule Next Run
                if (_stopped) return;
                _timer?.Dispose();
                // An infinite period makes the timer fire once. Its callback starts a fresh run on
                // the thread pool and discards any exception.
                _timer = new Timer((state) => 
                {
                    // Fire next loop
                    _ = Task.Run(async () => 
                    {
                         try { await RunSyncLoop(); } catch { }
                    });
                }, null, delay, Timeout.InfiniteTimeSpan);
            }
            finally
            {
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Fetches today's times, writes a diagnostics file and replaces today's rows, returning
        /// the label of the source used. It throws when no active prayer type could be matched.
        /// </summary>
        public async Task<string> SyncTodayAsync()
        {
            // 1. Fetch from MOI API (Primary Source)
            Dictionary<string, string>? times = null;
            bool success = false;
            string? error = null;
            string? source = null;
            
            // Diagnostics info
            bool apiSuccess = false;
            // Kept apart from success, source and times because the fallback below overwrites
            // those.
            string? apiError = null;
            string? apiSource = null;

            try
            {
                var result = await _moiService.GetPrayerTimesAsync();
                success = result.Success;
                times = result.Times;
                error = result.Error;
                source = result.Source;

                // Capture clean API status for diagnostics
                apiSuccess = success;
                apiError = error;
                apiSource = source;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                apiError = error;
                apiSuccess = false;
                apiSource = null;
            }

            // 2. Local Calculation Fallback (Safety Net)
            if (!success || times == null || times.Count == 0)
            {
                // Used when the fetch failed, threw, or returned no times.
                times = CalculateLocalTimes(QatarToday());
                source = "Local Calculation (Offline)";
                // Even though we used local, 'error' might hold the API error (e.g. no internet)
            }
            
            // Write simple diagnostics file for debugging (App data folder)
            try
            {
                var diag = new {
                    TimestampUtc = DateTime.UtcNow,
                    ApiSuccess = apiSuccess,
                    ApiError = apiError,
                    ApiSource = apiSource,
                    ChosenSource = source,
                    Times = times
                };
                var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HotelBGMPlayer");
                System.IO.Directory.CreateDirectory(folder);
                // A new file is written per call, named by UTC time to the second, so two calls
                // within one second write to the same path.
                var filePath = System.IO.Path.Combine(folder, $"sync_diagnostics_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json");
                var json = System.Text.Json.JsonSerializer.Serialize(diag, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(filePath, json);
            }
            catch (Exception) { /* make diagnostics best-effort */ }
            
            // 3. Save Results to DB
            using var context = new HotelBGMContext();
            var date = QatarToday();
            var types = await context.PrayerTypes.Where(pt => pt.IsActive).ToListAsync();
            var newSchedules = new List<PrayerSchedule>();

            foreach (var type in types)
            {
                var wanted = Normalize(type.Name);
                var wantedDisplay = Normalize(type.DisplayName ?? "");

                // Normalize strips spaces and lowercases, so a "Maghrib" or "Sunset" key matches a
                // type named "Maghrib". The first key passing either test wins.
                var matchedKey = times.Keys.FirstOrDefault(k => {
                    var normalizedKey = Normalize(k);
                    // direct match
                    if (normalizedKey == wanted || normalizedKey == wantedDisplay) return true;
                    // allow common aliases (maghrib -> sunset)
                    if ((wanted == "maghrib" || wantedDisplay == "maghrib") && normalizedKey == "sunset") return true;
                    return false;
                });
                
                // A matched key whose value cannot be parsed leaves that prayer type without a
                // row.
                if (matchedKey != null && TryParseHHmm(times[matchedKey], out var time))
                {
                    newSchedules.Add(new PrayerSchedule
                    {
                        Date = date,
                        PrayerTypeId = type.PrayerTypeId,
                        StartTime = time,
                        Enabled = true
                    });
                }
            }

            // Ensure we actually built schedules for active prayer types. If not, treat as failure and provide diagnostics.
            if (newSchedules.Count == 0)
            {
                // The exception lists expected type names and every fetched key:value pair to show
                // why nothing matched.
                var expectedNames = string.Join(", ", types.Select(pt => pt.Name));
                var availableKeys = times != null ? string.Join(", ", times.Select(kv => kv.Key + ":" + kv.Value)) : "(none)";
                var errInfo = !apiSuccess ? (apiError ?? "(no api error)") : (apiSource ?? "(api)");
                throw new Exception($"Sync produced no schedules. Source={source}; APIInfo={errInfo}; Expected=[{expectedNames}]; Times=[{availableKeys}]. Ensure PrayerTypes are configured and Active.");
            }

            // Atomic Update
            var oldSchedules = await context.PrayerSchedules.Where(ps => ps.Date == date).ToListAsync();
            context.PrayerSchedules.RemoveRange(oldSchedules);
            context.PrayerSchedules.AddRange(newSchedules);

            await context.SaveChangesAsync();
            return source ?? "Unknown Source";
        }

        /// <summary>
        /// Same flow as SyncTodayAsync for an arbitrary date, without diagnostics. Fetch errors are
        /// dropped in favour of the local fallback, and key matching is looser.
        /// </summary>
        public async Task<string> SyncDateAsync(DateTime date)
        {
            Dictionary<string, string>? times = null;
            bool success = false;
            string? source = null;

            try
            {
                var result = await _moiService.GetPrayerTimesForDateAsync(date);
                success = result.Success;
                times = result.Times;
                source = result.Source;
            }
            catch (Exception)
            {
                success = false;
            }

            // Local Calculation Fallback
            if (!success || times == null || times.Count == 0)
            {
                // The offline times are computed for the date being synced.
                times = CalculateLocalTimes(date);
                source = "Local Calculation (Offline)";
            }

            using var context = new HotelBGMContext();
            var types = await context.PrayerTypes.Where(pt => pt.IsActive).ToListAsync();
            var newSchedules = new List<PrayerSchedule>();

            foreach (var type in types)
            {
                // NormalizeLoose applies the same transformation as Normalize; the looseness comes
                // from the substring tests below.
                var wanted = NormalizeLoose(type.Name);
                var wantedDisplay = NormalizeLoose(type.DisplayName ?? "");
                
                string? matchedKey = null;
                // Keys are tried in dictionary order and the first passing any test wins. A type
                // named "Isha'a" normalizes to "isha'a", which contains the key "isha", so it
                // matches by substring.
                foreach (var k in times.Keys)
                {
                    var normalizedKey = NormalizeLoose(k);
                    // Exact match
                    if (normalizedKey == wanted || normalizedKey == wantedDisplay) { matchedKey = k; break; }
                    // Partial match
                    if (wanted.Contains(normalizedKey) || normalizedKey.Contains(wanted)) { matchedKey = k; break; }
                    if (wantedDisplay.Length > 0 && (wantedDisplay.Contains(normalizedKey) || normalizedKey.Contains(wantedDisplay))) { matchedKey = k; break; }
                }
                
                if (matchedKey != null && TryParseHHmm(times[matchedKey], out var time))
                {
                    newSchedules.Add(new PrayerSchedule
                    {
                        Date = date,
                        PrayerTypeId = type.PrayerTypeId,
                        StartTime = time,
                        Enabled = true
                    });
                }
            }

            // Thrown when nothing matched; RunSyncLoop catches it, logs it per date and moves on.
            if (newSchedules.Count == 0)
            {
                throw new Exception($"Sync produced no schedules for {date:yyyy-MM-dd}.");
            }

            var oldSchedules = await context.PrayerSchedules.Where(ps => ps.Date == date).ToListAsync();
            context.PrayerSchedules.RemoveRange(oldSchedules);
            context.PrayerSchedules.AddRange(newSchedules);

            await context.SaveChangesAsync();
            return source ?? "Unknown Source";
        }

        /// <summary>
        /// Produces the five prayer times as 24-hour "HH:mm" strings under fixed keys. The
        /// case-insensitive comparer lets lookups ignore letter case.
        /// </summary>
        private Dictionary<string, string> CalculateLocalTimes(DateTime date)
        {
            // Coordinates for Doha (Fallback / Verification)
            double lat = 25.2854; 
            double lon = 51.5310;
            
            var pt = PrayerTimesCalculator.Calculate(lat, lon, date, CalculationMethod.Qatar);
            
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Fajr", pt.Fajr.ToString("HH:mm") },
                { "Dhuhr", pt.Dhuhr.ToString("HH:mm") },
                { "Asr", pt.Asr.ToString("HH:mm") },
                { "Maghrib", pt.Maghrib.ToString("HH:mm") },
                { "Isha", pt.Isha.ToString("HH:mm") }
            };
        }

        /// <summary>
        /// Tries TimeSpan first, so "05:12" gives 5h12m. A value such as "04:12 PM" fails that
        /// parse and falls through to DateTime, yielding 16:12.
        /// </summary>
        private static bool TryParseHHmm(string value, out TimeSpan time)
        {
            // Reset so the out value is zero whenever false is returned from the blank check.
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(value)) return false;

            var trimmed = value.Trim();
            // parse as invariant time-of-day
            if (TimeSpan.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, out time))
                return true;

            // possibly in format like "04:12 PM" -> try DateTime
            if (DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dtm))
            {
                time = dtm.TimeOfDay;
                return true;
            }

            return false;
        }

        public void Stop()
        {
            // Set before disposing the timer so a run in progress sees it at its scheduling check
            // and does not re-arm.
            _stopped = true;
            _timer?.Dispose();
        }

        public void Dispose()
        {
            Stop();
            _moiService.Dispose();
            // A run in progress holds the lock and releases it itself when it ends.
            if (_syncLock.Wait(0)) _syncLock.Dispose();
        }

        /// <summary>
        /// Removes spaces, then Trim strips remaining edge whitespace such as tabs, then lowercases
        /// without culture rules: "Dhuhr " becomes "dhuhr".
        /// </summary>
        internal static string Normalize(string s) => s.Replace(" ", "").Trim().ToLowerInvariant();
        internal static string NormalizeLoose(string s) => s.Replace(" ", "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Holds one DateTime per prayer with settable properties and no validation.
    /// </summary>
    public class PrayerTimes
    {
        public DateTime Fajr { get; set; }
        public DateTime Dhuhr { get; set; }
        public DateTime Asr { get; set; }
        public DateTime Maghrib { get; set; }
        public DateTime Isha { get; set; }
    }
}
