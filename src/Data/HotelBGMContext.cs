using HotelBGMPlayer.Models;
using Microsoft.EntityFrameworkCore;

namespace HotelBGMPlayer.Data
{
    /// <summary>
    /// The SQLite database in LocalApplicationData/HotelBGMPlayer, the folder App.OnStartup creates.
    /// </summary>
    public class HotelBGMContext : DbContext
    {
        public DbSet<Track> Tracks => Set<Track>();
        public DbSet<Playlist> Playlists => Set<Playlist>();
        public DbSet<PlaylistItem> PlaylistItems => Set<PlaylistItem>();
        public DbSet<PrayerType> PrayerTypes => Set<PrayerType>();
        public DbSet<PrayerSchedule> PrayerSchedules => Set<PrayerSchedule>();
        public DbSet<PrayerAudio> PrayerAudios => Set<PrayerAudio>();
        public DbSet<Setting> Settings => Set<Setting>();
        public DbSet<PlaybackLog> PlaybackLogs => Set<PlaybackLog>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var databasePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HotelBGMPlayer", "HotelBGMPlayer.db");
            optionsBuilder.UseSqlite($"Data Source={databasePath}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // App.OnStartup's cleanup deletes old logs from this table by name.
            modelBuilder.Entity<PlaybackLog>().ToTable("SystemLogs");
            // Stored as ticks: SQLite cannot compare or order TimeSpan text, and the scheduler
            // queries "later than now" and sorts by start time.
            modelBuilder.Entity<PrayerSchedule>().Property(ps => ps.StartTime).HasConversion<long>();
        }
    }
}
