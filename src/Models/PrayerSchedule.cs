/*
 * One prayer on one date: which prayer type, the time of day it starts, and whether it is enabled.
 */
namespace HotelBGMPlayer.Models
{
    public class PrayerSchedule
    {
        public int PrayerScheduleId { get; set; }
        public DateTime Date { get; set; }
        public int PrayerTypeId { get; set; }
        public PrayerType PrayerType { get; set; } = null!;
        public TimeSpan StartTime { get; set; }
        public bool Enabled { get; set; }
    }
}
