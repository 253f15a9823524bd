namespace HotelBGMPlayer.Models
{
    public enum LogEventType { Info, Error, BackgroundStart, BackgroundPause, BackgroundResume, PrayerStart, PrayerEnd }

    // Stopped comes first: a new PlaybackManager starts in the default mode.
    public enum SystemMode { Stopped, BackgroundMusic, WaitingForPrayer, Prayer, QuietHours }

    public enum RepeatMode { NoRepeat, RepeatOne, RepeatAll }

    public enum TrackType { Background, Prayer }
}
