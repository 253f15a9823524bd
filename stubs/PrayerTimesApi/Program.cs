// Stand-in for the online prayer-times API that QatarMoiService asks (it is not reachable from
// the test machines). It listens on 127.0.0.1 and answers
//   GET /v1/timings/{dd-MM-yyyy}?latitude=..&longitude=..&method=10
//   GET /v1/timings?latitude=..&longitude=..&method=10   (no date: today in Qatar, UTC+3)
// with {"code":200,"status":"OK","data":{"timings":{"Fajr":"HH:mm",...}}}, computed for that date
// and place by the program's own PrayerTimesCalculator; any other request gets 404.
// Run by hand: dotnet run --project stubs/PrayerTimesApi -- 5080
// then set the Settings row PrayerApiUrl to http://127.0.0.1:5080/v1/
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using HotelBGMPlayer.Services;

namespace PrayerTimesApi
{
    public sealed class PrayerTimesServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using var server = new PrayerTimesServer(port);
            Console.WriteLine($"Prayer times API stand-in at http://127.0.0.1:{port}/v1/ - press Enter to stop");
            Console.ReadLine();
        }

        public PrayerTimesServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private static (int Status, string Body) Answer(HttpListenerRequest request)
        {
            const string prefix = "/v1/timings/";
            var path = request.Url!.AbsolutePath;
            var query = request.QueryString;
            var date = DateTime.UtcNow.AddHours(3).Date;
            if (request.HttpMethod != "GET" || query["method"] != "10"
                || (path != "/v1/timings" && !(path.StartsWith(prefix)
                    && DateTime.TryParseExact(path.Substring(prefix.Length), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
                || !double.TryParse(query["latitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(query["longitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                return (404, "{\"code\":404,\"status\":\"Not Found\"}");
            }

            var times = PrayerTimesCalculator.Calculate(latitude, longitude, date, CalculationMethod.Qatar);
            string Format(DateTime time) => time.ToString("HH:mm", CultureInfo.InvariantCulture);
            var timings = new Dictionary<string, string>
            {
                { "Fajr", Format(times.Fajr) },
                { "Dhuhr", Format(times.Dhuhr) },
                { "Asr", Format(times.Asr) },
                { "Maghrib", Format(times.Maghrib) },
                { "Isha", Format(times.Isha) }
            };
            return (200, JsonSerializer.Serialize(new { code = 200, status = "OK", data = new { timings } }));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
