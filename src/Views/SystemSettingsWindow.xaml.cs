/*
 * Edits the Settings table in a grid. The bound list holds every stored row, then one unsaved row
 * for each default key the table lacks. A single context, open for the window's whole life, tracks
 * the loaded rows, so grid edits to them are saved through change tracking, while the appended
 * rows are inserted on Save. Cancel only closes the window.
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
    /// Every row of the Settings table, plus each setting the services read that the table does
    /// not hold yet, shown with the default the services use when it is missing.
    /// </summary>
    public partial class SystemSettingsWindow : Window
    {
        /// <summary>
        /// PrayerApiUrl takes its default from QatarMoiService, so the value offered here matches
        /// that constant.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new()
        {
            { "BackgroundVolume", "70" },
            { "FadeOutSeconds", "5" },
            { "FadeInSeconds", "3" },
            { "BufferBeforePrayerMinutes", "3" },
            { "BufferAfterPrayerMinutes", "5" },
            { "AutoStartPlayback", "true" },
            { "ShuffleMode", "false" },
            { "RepeatMode", "RepeatAll" },
            { "QuietHoursEnabled", "false" },
            { "QuietHoursStart", "21:30" },
            { "QuietHoursEnd", "06:30" },
            { "AutoCloseEnabled", "false" },
            { "AutoCloseTime", "" },
            { "AutoSyncEnabled", "true" },
            { "AutoSyncDaysAhead", "7" },
            { "AutoSyncTime1", "02:00" },
            { "AutoSyncTime2", "" },
            { "AutoSyncTime3", "" },
            { "AutoSyncTime4", "" },
            { "AutoSyncTime5", "" },
            { "PrayerApiUrl", QatarMoiService.DefaultApiUrl }
        };

        private readonly HotelBGMContext _context;
        private readonly List<Setting> _settings;

        public SystemSettingsWindow()
        {
            InitializeComponent();
            _context = new HotelBGMContext();
            _settings = _context.Settings.ToList();
            foreach (var (key, value) in Defaults)
            {
                // Keys are matched exactly and case-sensitively; a key already in the table never
                // gets a second row here, whatever its value.
                if (!_settings.Any(s => s.SettingKey == key))
                    _settings.Add(new Setting { SettingKey = key, SettingValue = value });
            }
            SettingsGrid.ItemsSource = _settings;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rows loaded from the table are tracked already; the added defaults are new rows.
                foreach (var setting in _settings.Where(s => _context.Entry(s).State == EntityState.Detached))
                    _context.Settings.Add(setting);

                // One call updates the changed tracked rows and inserts the new ones. Afterwards
                // the inserted rows are tracked, so a second Save does not insert them again;
                // after a failure they remain in the Added state, so the next Save tries them
                // again.
                _context.SaveChanges();
                MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Edits not yet saved are lost, because the context is disposed on close without
            // saving.
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            _context.Dispose();
            base.OnClosed(e);
        }
    }
}
