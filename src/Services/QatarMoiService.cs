using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using HotelBGMPlayer.Data;

namespace HotelBGMPlayer.Services
{
    /// <summary>
    /// Reads the day's prayer times for Doha from the prayer-times API (Qatar MOI method). The
    /// API's address is the Settings row PrayerApiUrl. Failures come back in the result, not as
    /// exceptions.
    /// </summary>
    public class QatarMoiService : IDisposable
    {
        public const string DefaultApiUrl = "https://api.aladhan.com/v1/";
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Today in Qatar, which is UTC+3 all year.
        /// </summary>
        public Task<PrayerTimesResult> GetPrayerTimesAsync()
        {
            return GetPrayerTimesForDateAsync(DateTime.UtcNow.AddHours(3).Date);
        }

        /// <summary>
        /// The Settings row PrayerApiUrl, or the default address when it is blank or missing.
        /// </summary>
        public static async Task<string> GetApiUrlAsync()
        {
            using var context = new HotelBGMContext();
            var setting = await context.Settings.FindAsync("PrayerApiUrl");
            return string.IsNullOrWhiteSpace(setting?.SettingValue) ? DefaultApiUrl : setting.SettingValue;
        }

        public async Task<PrayerTimesResult> GetPrayerTimesForDateAsync(DateTime date)
        {
            var result = new PrayerTimesResult();
            try
            {
                result.Source = await GetApiUrlAsync();

                // The invariant culture keeps the Gregorian calendar whatever the machine's culture.
                var url = $"{result.Source}timings/{date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}?latitude=25.2854&longitude=51.5310&method=10";
                using var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                result.Times = json.RootElement.GetProperty("data").GetProperty("timings").EnumerateObject()
                    .ToDictionary(t => t.Name, t => t.Value.GetString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }

    public class PrayerTimesResult
    {
        public bool Success { get; set; }
        public Dictionary<string, string>? Times { get; set; }
        public string? Error { get; set; }
        public string? Source { get; set; }
    }
}
