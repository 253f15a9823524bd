namespace HotelBGMPlayer.Services
{
    public enum CalculationMethod
    {
        // Fajr at 18 degrees, Isha 90 minutes after Maghrib, Asr at shadow factor 1.
        Qatar
    }

    /// <summary>
    /// Offline prayer times from the sun's position on the given date: declination and equation of
    /// time at local noon, then the hour angle at which the sun reaches each prayer's altitude.
    /// Times are Qatar time (UTC+3) on that date.
    /// </summary>
    public static class PrayerTimesCalculator
    {
        private const double QatarUtcOffsetHours = 3;

        public static PrayerTimes Calculate(double latitude, double longitude, DateTime date, CalculationMethod method)
        {
            var day = date.Date;
            // Days from J2000.0 (2000-01-01 12:00 UTC) to the local solar noon of this date.
            var d = (day - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays + 0.5 - longitude / 360.0;

            var meanAnomaly = Radians(357.529 + 0.98560028 * d);
            var meanLongitude = 280.459 + 0.98564736 * d;
            var eclipticLongitude = Radians(meanLongitude + 1.915 * Math.Sin(meanAnomaly) + 0.020 * Math.Sin(2 * meanAnomaly));
            var obliquity = Radians(23.439 - 0.00000036 * d);

            var declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(eclipticLongitude));
            var rightAscensionHours = Degrees(Math.Atan2(Math.Cos(obliquity) * Math.Sin(eclipticLongitude), Math.Cos(eclipticLongitude))) / 15.0;
            var equationOfTime = Wrap(meanLongitude / 15.0 - rightAscensionHours, 24);
            if (equationOfTime > 12) equationOfTime -= 24;

            var noon = 12 + QatarUtcOffsetHours - longitude / 15.0 - equationOfTime;
            var lat = Radians(latitude);

            // Hours between solar noon and the moment the sun stands at the given altitude.
            double HourAngle(double altitudeDegrees) =>
                Degrees(Math.Acos((Math.Sin(Radians(altitudeDegrees)) - Math.Sin(declination) * Math.Sin(lat))
                                  / (Math.Cos(declination) * Math.Cos(lat)))) / 15.0;

            // Asr: a shadow equals its object's length plus the noon shadow.
            var asrAltitude = Degrees(Math.Atan(1.0 / (1.0 + Math.Tan(Math.Abs(lat - declination)))));
            var maghrib = noon + HourAngle(-0.833);

            return new PrayerTimes
            {
                Fajr = day.AddHours(noon - HourAngle(-18)),
                Dhuhr = day.AddHours(noon),
                Asr = day.AddHours(noon + HourAngle(asrAltitude)),
                Maghrib = day.AddHours(maghrib),
                Isha = day.AddHours(maghrib).AddMinutes(90)
            };
        }

        private static double Radians(double degrees) => degrees * Math.PI / 180.0;
        private static double Degrees(double radians) => radians * 180.0 / Math.PI;
        private static double Wrap(double value, double range) => value - range * Math.Floor(value / range);
    }
}
