/*
 * Seeds the database with default prayer types, settings and a default playlist, creating the
 * schema first if it is missing. Each of the three tables is checked separately, so a table that
 * already has any row is left as it is while the others are still filled. All additions are
 * written in one save at the end. Any failure, including one from that save, is rethrown wrapped
 * in a new exception whose message includes the original one.
 */
using System;
using System.Linq;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using Microsoft.EntityFrameworkCore;

namespace HotelBGMPlayer
{
    public static class DatabaseInitializer
    {
        /// <summary>
        /// The caller owns the context and disposes it; this method only adds rows and saves.
        /// </summary>
        public static void Initialize(HotelBGMContext context)
        {
            try
            {
                // Use EnsureCreated for clean start and schema setup.
                context.Database.EnsureCreated();

                // Add default prayer types if they don't exist
                if (!context.PrayerTypes.Any())
                {
                    // SortOrder runs 1 to 6 and sets the display order. These rows are added only
                    // when the table is completely empty, so a table holding some of them is never
                    // topped up.
                    var prayerTypes = new[]
                    {
                        new PrayerType { Name = "Fajr", DisplayName = "Fajr (Dawn)", IsActive = true, SortOrder = 1 },
                        new PrayerType { Name = "Dhuhr", DisplayName = "Dhuhr (Noon)", IsActive = true, SortOrder = 2 },
                        new PrayerType { Name = "Asr", DisplayName = "Asr (Afternoon)", IsActive = true, SortOrder = 3 },
                        new PrayerType { Name = "Maghrib", DisplayName = "Maghrib (Sunset)", IsActive = true, SortOrder = 4 },
                        new PrayerType { Name = "Isha", DisplayName = "Isha (Night)", IsActive = true, SortOrder = 5 },
                        new PrayerType { Name = "Jumuah", DisplayName = "Jumu'ah (Friday)", IsActive = true, SortOrder = 6 }
                    };
                    context.PrayerTypes.AddRange(prayerTypes);
                }

                // Add default settings if they don't exist
                if (!context.Settings.Any())
                {
                    // Values are stored as text, such as "70" or "false", so any code reading them
                    // must parse them into numbers or booleans.
                    var settings = new[]
                    {
                        new Setting { SettingKey = "BackgroundVolume", SettingValue = "70" },
                        new Setting { SettingKey = "PrayerVolume", SettingValue = "80" },
                        new Setting { SettingKey = "FadeOutSeconds", SettingValue = "5" },
                        new Setting { SettingKey = "FadeInSeconds", SettingValue = "3" },
                        new Setting { SettingKey = "BufferBeforePrayerMinutes", SettingValue = "3" },
                        new Setting { SettingKey = "BufferAfterPrayerMinutes", SettingValue = "5" },
                        new Setting { SettingKey = "StartWithWindows", SettingValue = "false" },
                        new Setting { SettingKey = "AutoStartPlayback", SettingValue = "true" },
                        new Setting { SettingKey = "ShuffleMode", SettingValue = "false" }
                    };
                    context.Settings.AddRange(settings);
                }

                // Create default playlist if none exists
                if (!context.Playlists.Any())
                {
                    // IsDefault is set only on this first playlist. If any playlist already
                    // exists, none is added, even when no playlist is marked default.
                    var defaultPlaylist = new Playlist
                    {
                        Name = "Default Playlist",
                        Description = "Main background music playlist",
                        IsDefault = true,
                        IsActive = true
                    };
                    context.Playlists.Add(defaultPlaylist);
                }

                // SAVE ONCE
                context.SaveChanges();
            }
            catch (System.Exception ex)
            {
                // The original exception is kept as InnerException, so a caller that shows
                // InnerException.Message also shows the underlying error.
                throw new System.Exception($"Error initializing database: {ex.Message}", ex);
            }
        }
    }
}
