/*
 * A named prayer kind with an optional display name, an active flag and a SortOrder for ordering.
 */
namespace HotelBGMPlayer.Models
{
    public class PrayerType
    {
        public int PrayerTypeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
    }
}
