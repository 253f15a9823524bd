/*
 * Tests the data layer: what DatabaseInitializer seeds and when it leaves tables alone, the
 * startup log cleanup statement, and LoggingService's date and type filters, newest-first order
 * and removal of old entries.
 */
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace HotelBGMPlayer.Tests
{
    public class DataTests : TestDatabase
    {
        [Fact]
        public void Initialize_SeedsEmptyTablesOnce_AndLeavesFilledTablesAlone()
        {
            using (var context = new HotelBGMContext())
            {
                // The seed gives six prayer types in SortOrder, nine settings and one playlist
                // that is both default and active.
                Assert.Equal(new[] { "Fajr", "Dhuhr", "Asr", "Maghrib", "Isha", "Jumuah" },
                    context.PrayerTypes.OrderBy(p => p.SortOrder).Select(p => p.Name).ToArray());
                Assert.Equal(9, context.Settings.Count());
                var playlist = Assert.Single(context.Playlists);
                Assert.True(playlist.IsDefault && playlist.IsActive);

                context.Settings.RemoveRange(context.Settings);
                context.Settings.Add(new Setting { SettingKey = "BackgroundVolume", SettingValue = "20" });
                context.SaveChanges();

                // Settings now holds a single row, so a second Initialize must not restore the
                // other eight keys; the filled prayer type and playlist tables must not be seeded
                // again either.
                DatabaseInitializer.Initialize(context);
            }

            using var fresh = new HotelBGMContext();
            Assert.Equal(6, fresh.PrayerTypes.Count());
            Assert.Single(fresh.Playlists);
            Assert.Equal("20", Assert.Single(fresh.Settings).SettingValue);
        }

        [Fact]
        public void StartupCleanup_DeletesLogsOlderThanThirtyDays()
        {
            using var context = new HotelBGMContext();
            context.PlaybackLogs.Add(new PlaybackLog { Timestamp = DateTime.Now.AddDays(-31), Details = "old" });
            context.PlaybackLogs.Add(new PlaybackLog { Timestamp = DateTime.Now.AddDays(-29), Details = "new" });
            context.SaveChanges();

            // The statement App.OnStartup runs.
            var thirtyDaysAgo = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
            // The statement deletes from SystemLogs, so the check below holds only if PlaybackLogs
            // maps to that table. The cutoff is text in yyyy-MM-dd HH:mm:ss form: the row 31 days
            // back falls before it, and the row 29 days back falls after it.
            context.Database.ExecuteSqlRaw($"DELETE FROM SystemLogs WHERE Timestamp < {{0}}", thirtyDaysAgo);

            Assert.Equal("new", Assert.Single(context.PlaybackLogs.AsNoTracking()).Details);
        }

        [Fact]
        public async Task Logs_FilterByDatesAndEvent_NewestFirst_AndClearOnlyOldOnes()
        {
            using var context = new HotelBGMContext();
            var logging = new LoggingService(context);
            context.PlaybackLogs.Add(new PlaybackLog { Timestamp = DateTime.Now.AddDays(-40), EventType = LogEventType.Error, Details = "old error" });
            context.PlaybackLogs.Add(new PlaybackLog { Timestamp = DateTime.Now.AddDays(-2), EventType = LogEventType.Error, Details = "recent error" });
            await context.SaveChangesAsync();
            await logging.LogAsync(LogEventType.Info, "first");
            await logging.LogAsync(LogEventType.Error, "second");

            // Only the two entries just logged fall between today and tomorrow, and the later one,
            // second, comes first.
            var today = await logging.GetLogsAsync(DateTime.Today, DateTime.Today.AddDays(1));
            Assert.Equal(new[] { "second", "first" }, today.Select(l => l.Details));

            // With no end date there is no upper limit; the Error filter drops first, and the
            // 40-day-old row lies before the start.
            var errors = await logging.GetLogsAsync(DateTime.Today.AddDays(-3), null, LogEventType.Error);
            Assert.Equal(new[] { "second", "recent error" }, errors.Select(l => l.Details));

            // With no start date there is no lower limit; both of today's entries lie past the
            // end.
            var upToYesterday = await logging.GetLogsAsync(null, DateTime.Today.AddDays(-1));
            Assert.Equal(new[] { "recent error", "old error" }, upToYesterday.Select(l => l.Details));

            // A 30-day limit removes only the 40-day-old row; with no arguments, every remaining
            // entry comes back, newest first.
            await logging.ClearOldLogsAsync(30);
            Assert.Equal(new[] { "second", "first", "recent error" }, (await logging.GetLogsAsync()).Select(l => l.Details));
        }
    }
}
