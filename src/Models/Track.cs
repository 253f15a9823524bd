/*
 * An audio file known to the player: its path, display name, type, active flag, creation time and
 * optional length in seconds.
 */
namespace HotelBGMPlayer.Models
{
    public class Track
    {
        public int TrackId { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public TrackType TrackType { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? DurationSeconds { get; set; }
    }
}
