/*
 * A named playlist with default and active flags, an optional update time, and its items, which
 * start as an empty list rather than null.
 */
namespace HotelBGMPlayer.Models
{
    public class Playlist
    {
        public int PlaylistId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public List<PlaylistItem> PlaylistItems { get; set; } = new();
    }
}
