/*
 * Tests prayer-time sync and scheduling. PrayerSyncManager is run against the local
 * PrayerTimesServer, against a closed port that forces the offline calculation, and against a
 * listener that never answers. Other tests check the calculator's order and solar noon, and
 * PrayerSchedulerService's choice of the next prayer. Helpers read stored rows back as maps from
 * prayer name to HH:mm text, so they compare directly with the calculator's output for Doha.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;
using Microsoft.EntityFrameworkCore;
using PrayerTimesApi;
using Xunit;

namespace HotelBGMPlayer.Tests
{
    public class PrayerTimesTests : TestDatabase
    {
        /// <summary>
        /// The same coordinates PrayerCalculationWindow passes to the calculator.
        /// </summary>
        private const double DohaLatitude = 25.2854, DohaLongitude = 51.5310;

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port; the listener is stopped at
        /// once, so the caller can bind the port or leave it closed.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A closed port on this machine: the API cannot be reached.</summary>
        private static void UseOfflineApi() => SetSettings(("PrayerApiUrl", $"http://127.0.0.1:{FreePort()}/v1/"));

        /// <summary>
        /// The hh in the TimeSpan format pads hours, so 4 h 5 min gives 04:05, matching the
        /// calculator's HH:mm. ToDictionary throws on two rows of one type, so a sync that adds
        /// rows without removing the old ones fails here.
        /// </summary>
        private static Dictionary<string, string> StoredTimes(DateTime date)
        {
            using var context = new HotelBGMContext();
            return context.PrayerSchedules.Include(ps => ps.PrayerType).Where(ps => ps.Date == date).ToList()
                .ToDictionary(ps => ps.PrayerType.Name, ps => ps.StartTime.ToString(@"hh\:mm"));
        }

        /// <summary>
        /// Only the five daily prayers are listed, so equality with StoredTimes also shows that
        /// sync stored no other type.
        /// </summary>
        private static Dictionary<string, string> CalculatedTimes(DateTime date)
        {
            var t = PrayerTimesCalculator.Calculate(DohaLatitude, DohaLongitude, date, CalculationMethod.Qatar);
            return new Dictionary<string, string>
            {
                { "Fajr", t.Fajr.ToString("HH:mm") }, { "Dhuhr", t.Dhuhr.ToString("HH:mm") }, { "Asr", t.Asr.ToString("HH:mm") },
                { "Maghrib", t.Maghrib.ToString("HH:mm") }, { "Isha", t.Isha.ToString("HH:mm") }
            };
        }

        private static void AddSchedule(DateTime date, string prayer, TimeSpan time, bool enabled = true)
        {
            using var context = new HotelBGMContext();
            var type = context.PrayerTypes.Single(pt => pt.Name == prayer);
            context.PrayerSchedules.Add(new PrayerSchedule { Date = date, PrayerTypeId = type.PrayerTypeId, StartTime = time, Enabled = enabled });
            context.SaveChanges();
        }

        /// <summary>
        /// The server answers with the calculator's own times, so a successful API sync must leave
        /// exactly the calculated five and replace the planted 01:00 Fajr. The returned source must
        /// name the server, and one new diagnostics file must be written.
        /// </summary>
        [Fact]
        public async Task SyncToday_FromApi_ReplacesTodaysRows_AndWritesDiagnostics()
        {
            var port = FreePort();
            using var api = new PrayerTimesServer(port);
            SetSettings(("PrayerApiUrl", $"http://127.0.0.1:{port}/v1/"));
            var today = QatarNow().Date;
            AddSchedule(today, "Fajr", new TimeSpan(1, 0, 0));
            foreach (var file in Directory.GetFiles(DataFolder, "sync_diagnostics_*.json")) File.Delete(file);

            using var manager = new PrayerSyncManager();
            var source = await manager.SyncTodayAsync();

            Assert.Contains($"127.0.0.1:{port}", source);
            Assert.Equal(CalculatedTimes(today), StoredTimes(today));
            Assert.Single(Directory.GetFiles(DataFolder, "sync_diagnostics_*.json"));
        }

        /// <summary>
        /// With the API closed, each sync uses the calculation for the date it was asked for; the
        /// rows for ten days ahead differ from today's, so they were not copied.
        /// </summary>
        [Fact]
        public async Task Sync_WithApiUnreachable_StoresTheLocalCalculationForTheSyncedDate()
        {
            UseOfflineApi();
            var today = QatarNow().Date;
            var later = today.AddDays(10);
            using var manager = new PrayerSyncManager();

            Assert.Equal("Local Calculation (Offline)", await manager.SyncTodayAsync());
            Assert.Equal(CalculatedTimes(today), StoredTimes(today));

            Assert.Equal("Local Calculation (Offline)", await manager.SyncDateAsync(later));
            Assert.Equal(CalculatedTimes(later), StoredTimes(later));
            Assert.NotEqual(StoredTimes(today), StoredTimes(later));
        }

        /// <summary>
        /// With every type inactive there is nothing to store; ThrowsAsync requires exactly
        /// Exception, not a subclass.
        /// </summary>
        [Fact]
        public async Task Sync_WithNoActivePrayerType_Fails()
        {
            UseOfflineApi();
            using (var context = new HotelBGMContext())
            {
                await context.PrayerTypes.ExecuteUpdateAsync(s => s.SetProperty(pt => pt.IsActive, false));
            }
            using var manager = new PrayerSyncManager();

            var error = await Assert.ThrowsAsync<Exception>(() => manager.SyncTodayAsync());
            Assert.StartsWith("Sync produced no schedules", error.Message);
        }

        /// <summary>
        /// Three days ahead covers today and the next two days. The next day already has a row, so
        /// it keeps its single 01:00 Fajr, and the day after the window gets nothing.
        /// </summary>
        [Fact]
        public async Task AutoSync_FillsTheRollingWindow_AndKeepsDaysThatHaveRows()
        {
            UseOfflineApi();
            SetSettings(("AutoSyncDaysAhead", "3"));
            var today = QatarNow().Date;
            AddSchedule(today.AddDays(1), "Fajr", new TimeSpan(1, 0, 0));

            using var manager = new PrayerSyncManager();
            manager.StartAutoSync();

            Assert.True(await WaitUntil(() => StoredTimes(today).Count == 5 && StoredTimes(today.AddDays(2)).Count == 5));
            Assert.Equal(CalculatedTimes(today.AddDays(2)), StoredTimes(today.AddDays(2)));
            Assert.Equal("01:00", Assert.Single(StoredTimes(today.AddDays(1))).Value);
            Assert.Empty(StoredTimes(today.AddDays(3)));
        }

        [Fact]
        public async Task AutoSync_DisposedDuringARun_EndsWithoutSchedulingAnother()
        {
            // Takes the request and never answers, so the run waits until the manager is disposed.
            var silentApi = new TcpListener(IPAddress.Loopback, 0);
            silentApi.Start();
            SetSettings(("PrayerApiUrl", $"http://127.0.0.1:{((IPEndPoint)silentApi.LocalEndpoint).Port}/v1/"), ("AutoSyncDaysAhead", "1"));
            var manager = new PrayerSyncManager();

            // RunSyncLoop is private and is invoked by reflection to get its task; the accepted
            // connection shows the run has reached the API.
            var run = (Task)typeof(PrayerSyncManager).GetMethod("RunSyncLoop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, null)!;
            using var request = await silentApi.AcceptTcpClientAsync();
            manager.Dispose();
            await run;

            // Disposing during a run must not leave a next run scheduled: the private _timer field
            // must be null.
            Assert.Null(typeof(PrayerSyncManager).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager));
            silentApi.Stop();
        }

        /// <summary>
        /// Solstice dates test both ends of the year: all five times fall on the date, in order,
        /// with Isha 90 minutes after Maghrib.
        /// </summary>
        [Theory]
        [InlineData(2026, 6, 21)]
        [InlineData(2026, 12, 21)]
        public void Calculator_GivesOrderedTimes_NoonFromTheEquationOfTime(int year, int month, int day)
        {
            var date = new DateTime(year, month, day);
            var t = PrayerTimesCalculator.Calculate(DohaLatitude, DohaLongitude, date, CalculationMethod.Qatar);

            Assert.All(new[] { t.Fajr, t.Dhuhr, t.Asr, t.Maghrib, t.Isha }, time => Assert.Equal(date, time.Date));
            Assert.True(t.Fajr < t.Dhuhr && t.Dhuhr < t.Asr && t.Asr < t.Maghrib && t.Maghrib < t.Isha);
            Assert.Equal(TimeSpan.FromMinutes(90), t.Isha - t.Maghrib);

            // Solar noon at UTC+3 from a separate approximation of the equation of time.
            var b = 2 * Math.PI * (date.DayOfYear - 81) / 364.0;
            var equationOfTimeMinutes = 9.87 * Math.Sin(2 * b) - 7.53 * Math.Cos(b) - 1.5 * Math.Sin(b);
            // Noon at UTC+3 is 12 + 3 − 51.531 / 15 ≈ 11.565 h, or 11:33.9, less the equation of
            // time. On 21 June 2026, day 172, b is π / 2, so the equation gives −1.5 min and noon
            // falls near 11:35.4; Dhuhr must be within two minutes of that.
            var noon = date.AddHours(12 + 3 - DohaLongitude / 15).AddMinutes(-equationOfTimeMinutes);
            Assert.InRange((t.Dhuhr - noon).TotalMinutes, -2, 2);
        }

        /// <summary>
        /// Past and disabled rows are skipped and the earliest remaining row wins, with today's
        /// rows ahead of tomorrow's.
        /// </summary>
        [Fact]
        public async Task NextPrayer_IsTheNextEnabledOneToday_ElseTomorrowsFirst_ElseNone()
        {
            // Keeps a row at 23:59 later than now.
            await WaitUntil(() => QatarNow().TimeOfDay < new TimeSpan(23, 58, 0), 150);
            var today = QatarNow().Date;
            using var scheduler = new PrayerSchedulerService();
            Assert.Null(await scheduler.GetNextPrayerAsync());

            AddSchedule(today.AddDays(1), "Dhuhr", new TimeSpan(12, 0, 0));
            AddSchedule(today.AddDays(1), "Fajr", new TimeSpan(4, 0, 0));
            // Today's 00:00 has passed, so tomorrow's 04:00 Fajr comes next, even though it was
            // added after tomorrow's Dhuhr.
            AddSchedule(today, "Fajr", TimeSpan.Zero);
            Assert.Equal("Fajr", (await scheduler.GetNextPrayerAsync())!.PrayerType.Name);
            Assert.Equal(today.AddDays(1), (await scheduler.GetNextPrayerAsync())!.Date);

            AddSchedule(today, "Isha", new TimeSpan(23, 59, 0));
            // Before 23:58 both rows lie ahead and Maghrib is the earlier one, so only its
            // disabled flag makes Isha the answer.
            AddSchedule(today, "Maghrib", new TimeSpan(23, 58, 0), enabled: false);
            var next = await scheduler.GetNextPrayerAsync();
            Assert.Equal(("Isha", today), (next!.PrayerType.Name, next.Date));
        }
    }
}
