/*
 * Places one track in one playlist at a position given by SortOrder, holding each link as both an
 * id and a navigation.
 */
namespace HotelBGMPlayer.Models
{
    public class PlaylistItem
    {
        public int PlaylistItemId { get; set; }
        public int PlaylistId { get; set; }
        public Playlist Playlist { get; set; } = null!;
        public int TrackId { get; set; }
        public Track Track { get; set; } = null!;
        public int SortOrder { get; set; }
    }
}
