/*
 * Fills prayer schedule rows for a range of dates from the offline calculator. Both pickers open
 * on today. On Calculate, the range is checked and the active daily prayer types are loaded once.
 * Each day's old rows for those types are then replaced with new enabled rows at the calculated
 * hour and minute. All changes wait in one context for a single save, after which the dialog
 * closes with a true result; a failure shows a message and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;

namespace HotelBGMPlayer.Views
{
    /// <summary>
    /// Fills a range of days with the offline calculation for Doha, the same coordinates the sync
    /// fallback uses.
    /// </summary>
    public partial class PrayerCalculationWindow : Window
    {
        public PrayerCalculationWindow()
        {
            InitializeComponent();
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        private async void Calculate_Click(object sender, RoutedEventArgs e)
        {
            if (FromDatePicker.SelectedDate == null || ToDatePicker.SelectedDate == null) return;
            var fromDate = FromDatePicker.SelectedDate.Value.Date;
            var toDate = ToDatePicker.SelectedDate.Value.Date;

            if (toDate < fromDate)
            {
                MessageBox.Show("The To date must not be before the From date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var context = new HotelBGMContext();
                var names = new[] { "Fajr", "Dhuhr", "Asr", "Maghrib", "Isha" };
                // Only active types among these five names are used; other types, and inactive
                // ones among the five, get no new rows, and their existing rows stay as they are.
                var types = await context.PrayerTypes.Where(pt => pt.IsActive && names.Contains(pt.Name)).ToListAsync();
                var typeIds = types.Select(pt => pt.PrayerTypeId).ToList();

                // Both ends are included: 1 to 3 March gives three days, and equal dates give one.
                for (var date = fromDate; date <= toDate; date = date.AddDays(1))
                {
                    var pt = PrayerTimesCalculator.Calculate(25.2854, 51.5310, date, CalculationMethod.Qatar);
                    var times = new Dictionary<string, DateTime>
                    {
                        { "Fajr", pt.Fajr }, { "Dhuhr", pt.Dhuhr }, { "Asr", pt.Asr }, { "Maghrib", pt.Maghrib }, { "Isha", pt.Isha }
                    };

                    // Removing the day's rows for these types before adding keeps one row per type
                    // and date, so running the same range twice replaces the rows rather than
                    // duplicating them.
                    var existing = await context.PrayerSchedules
                        .Where(ps => ps.Date == date && typeIds.Contains(ps.PrayerTypeId))
                        .ToListAsync();
                    context.PrayerSchedules.RemoveRange(existing);

                    foreach (var type in types)
                    {
                        // Seconds are dropped: a calculated 04:12:47 is stored as 04:12.
                        context.PrayerSchedules.Add(new PrayerSchedule
                        {
                            Date = date,
                            PrayerTypeId = type.PrayerTypeId,
                            StartTime = new TimeSpan(times[type.Name].Hour, times[type.Name].Minute, 0),
                            Enabled = true
                        });
                    }
                }

                // One save writes the whole range, or nothing.
                await context.SaveChangesAsync();
                // Setting DialogResult closes a window opened with ShowDialog and gives the caller
                // true.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error calculating prayer times: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
