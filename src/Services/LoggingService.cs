/*
 * Writes playback events as PlaybackLog rows and reads them back newest first, either filtered by
 * time range and event type or capped at a count. It also deletes rows older than a retention
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;

namespace HotelBGMPlayer.Services
{
    /// <summary>
    /// Reads share one injected context, so overlapping reads on it must be avoided. Each entry is
    /// written through a context of its own, because timer and playback threads log while the
    /// shared context may be busy on the UI thread.
    /// </summary>
    public class LoggingService
    {
        private readonly HotelBGMContext _context;

        public LoggingService(HotelBGMContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The entry is stamped with local time, and any failure while building or saving it is
        /// caught and printed to the console, so callers see no exception from logging.
        /// </summary>
        public async Task LogAsync(LogEventType eventType, string? details, int? trackId = null, int? prayerTypeId = null)
        {
            try
            {
                var log = new PlaybackLog
                {
                    Timestamp = DateTime.Now,
                    EventType = eventType,
                    Details = details,
                    TrackId = trackId,
                    PrayerTypeId = prayerTypeId
                };

                using var context = new HotelBGMContext();
                context.PlaybackLogs.Add(log);
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // If logging fails, don't crash the application
                System.Console.WriteLine($"Logging error: {ex.Message}");
            }
        }

        /// <summary>
        /// Both date bounds are inclusive, and each filter left null is skipped, so with no
        /// arguments every log comes back.
        /// </summary>
        public async Task<List<PlaybackLog>> GetLogsAsync(DateTime? fromDate = null, DateTime? toDate = null, LogEventType? eventType = null)
        {
            var query = _context.PlaybackLogs.AsQueryable();

            if (fromDate.HasValue)
            {
                query = query.Where(l => l.Timestamp >= fromDate.Value);
            }

            if (toDate.HasValue)
            {
                query = query.Where(l => l.Timestamp <= toDate.Value);
            }

            if (eventType.HasValue)
            {
                query = query.Where(l => l.EventType == eventType.Value);
            }

            // Sorting runs after the filters, so the newest matching entry is first.
            return await query.OrderByDescending(l => l.Timestamp).ToListAsync();
        }

        /// <summary>
        /// Returns at most count entries, and fewer when the table holds fewer.
        /// </summary>
        public async Task<List<PlaybackLog>> GetRecentLogsAsync(int count = 50)
        {
            return await _context.PlaybackLogs
                .OrderByDescending(l => l.Timestamp)
                .Take(count)
                .ToListAsync();
        }

        public async Task ClearOldLogsAsync(int daysToKeep = 30)
        {
            // Example: daysToKeep 30 run at 10:00 removes entries stamped before 10:00 thirty days
            // earlier; an entry exactly at the cutoff stays.
            var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
            // Rows are loaded and tracked first because RemoveRange works on tracked entities, not
            // on a query.
            var oldLogs = await _context.PlaybackLogs
                .Where(l => l.Timestamp < cutoffDate)
                .ToListAsync();

            _context.PlaybackLogs.RemoveRange(oldLogs);
            await _context.SaveChangesAsync();
        }
    }
}
