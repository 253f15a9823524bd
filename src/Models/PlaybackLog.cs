/*
 * One logged playback event: its time, event type, optional details and optional track and prayer
 * type ids.
 */
namespace HotelBGMPlayer.Models
{
    public class PlaybackLog
    {
        public int PlaybackLogId { get; set; }
        public DateTime Timestamp { get; set; }
        public LogEventType EventType { get; set; }
        public string? Details { get; set; }
        public int? TrackId { get; set; }
        public int? PrayerTypeId { get; set; }
    }
}
