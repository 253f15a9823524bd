/*
 * Gives each test a fresh, isolated copy of the program's database. A module initializer points
 * XDG_DATA_HOME at a new temporary folder before any test code runs. Each test's constructor then
 * recreates and seeds the database, and helpers upsert settings and poll for asynchronous results.
 */
using System.Runtime.CompilerServices;
using HotelBGMPlayer;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotelBGMPlayer.Tests
{
    /// <summary>
    /// Every test uses the program's own database file, under a temporary XDG_DATA_HOME, made anew
    /// and seeded as at start-up.
    /// </summary>
    public abstract class TestDatabase
    {
        [ModuleInitializer]
        internal static void UseTemporaryDataFolder()
        {
            var home = Path.Combine(Path.GetTempPath(), "HotelBGMPlayer.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // This runs before the static DataFolder is computed, so on Unix LocalApplicationData
            // resolves beneath this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        protected static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HotelBGMPlayer");

        protected TestDatabase()
        {
            Directory.CreateDirectory(DataFolder);
            using var context = new HotelBGMContext();
            // Deleting first means no rows from an earlier test survive, and this shared file is
            // why parallel test runs are disabled.
            context.Database.EnsureDeleted();
            DatabaseInitializer.Initialize(context);
        }

        protected static void SetSettings(params (string Key, string Value)[] settings)
        {
            using var context = new HotelBGMContext();
            foreach (var (key, value) in settings)
            {
                // Find also sees entities added earlier in this loop, so a repeated key keeps its
                // last value.
                var setting = context.Settings.Find(key);
                if (setting == null) context.Settings.Add(new Setting { SettingKey = key, SettingValue = value });
                else setting.SettingValue = value;
            }
            context.SaveChanges();
        }

        /// <summary>
        /// A fixed three-hour offset, with no daylight-saving adjustment.
        /// </summary>
        protected static DateTime QatarNow() => DateTime.UtcNow.AddHours(3);

        protected static async Task<bool> WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is polled every 50 ms, and false is returned once the deadline
                // passes.
                if (DateTime.UtcNow > end) return false;
                await Task.Delay(50);
            }
            return true;
        }
    }
}
