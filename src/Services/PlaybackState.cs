namespace HotelBGMPlayer.Services
{
    // Kept in this namespace so it wins over NAudio.Wave.PlaybackState, which has no fading states.
    public enum PlaybackState { Stopped, Playing, Paused, FadingIn, FadingOut }
}
