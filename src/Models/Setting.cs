/*
 * One settings row whose key string is itself the primary key, with an optional text value.
 */
using System.ComponentModel.DataAnnotations;

namespace HotelBGMPlayer.Models
{
    public class Setting
    {
        [Key]
        public string SettingKey { get; set; } = string.Empty;
        public string? SettingValue { get; set; }
    }
}
