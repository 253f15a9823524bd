/*
 * Ties a prayer type to a track, with a playback volume in percent and a flag marking the default
 * audio.
 */
namespace HotelBGMPlayer.Models
{
    public class PrayerAudio
    {
        public int PrayerAudioId { get; set; }
        public int PrayerTypeId { get; set; }
        public int TrackId { get; set; }
        public Track Track { get; set; } = null!;
        public int VolumePercent { get; set; }
        public bool IsDefault { get; set; }
    }
}
