/*
 * Lets the user pick a default audio track and volume for each prayer type, preview it, and save
 * the choice to the database. The constructor opens one database context and one preview engine,
 * and both are kept until the window closes. Selecting a prayer loads its default audio into
 * `_pendingTrack` and the volume slider. Browse replaces `_pendingTrack`, Test plays it, and Save
 * stores it as that prayer's default.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;

namespace HotelBGMPlayer.Views
{
    public class ScheduleViewModel
    {
        public int PrayerTypeId { get; set; }
        public string PrayerName { get; set; } = string.Empty;
        public string TimeString { get; set; } = string.Empty;
        public TimeSpan StartTime { get; set; }
        public bool IsEnabled { get; set; }
        public int SortOrder { get; set; }
    }

    public partial class PrayerSettingsWindow : Window
    {
        /// <summary>
        /// A single context serves every handler, so the prayer types in the list and any tracks
        /// loaded later stay tracked by it until Save calls SaveChanges.
        /// </summary>
        private HotelBGMContext _context;
        private PrayerType? _selectedPrayer;
        /// <summary>
        /// Holds the chosen track before it is saved. It may be a new, unstored track whose TrackId
        /// is still 0.
        /// </summary>
        private Track? _pendingTrack;
        private PlaybackEngine _testEngine;

        public PrayerSettingsWindow()
        {
            InitializeComponent();
            _context = new HotelBGMContext();
            _testEngine = new PlaybackEngine();
            LoadPrayers();
        }

        private void LoadPrayers()
        {
            // Ordering by SortOrder fixes the order in which prayers appear in the list.
            var prayers = _context.PrayerTypes.OrderBy(p => p.SortOrder).ToList();
            PrayersListBox.ItemsSource = prayers;
        }

        private void PrayersListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A cleared selection takes the else branch, which hides the panel and clears the
            // prayer so Save does nothing.
            if (PrayersListBox.SelectedItem is PrayerType selected)
            {
                _selectedPrayer = selected;
                SelectedPrayerTitle.Text = selected.DisplayName + " Settings";
                SettingsPanel.Visibility = Visibility.Visible;
                
                // Load existing audio
                LoadPrayerSettings(selected.PrayerTypeId);
            }
            else
            {
                SettingsPanel.Visibility = Visibility.Collapsed;
                _selectedPrayer = null;
            }
        }

        private void LoadPrayerSettings(int prayerTypeId)
        {
            // Only the row flagged IsDefault is used. With no such row the form falls back to no
            // track and volume 80.
            var defaultAudio = _context.PrayerAudios
                .Include(pa => pa.Track)
                .FirstOrDefault(pa => pa.PrayerTypeId == prayerTypeId && pa.IsDefault);

            if (defaultAudio != null)
            {
                _pendingTrack = defaultAudio.Track;
                AudioFileBox.Text = defaultAudio.Track.DisplayName;
                VolumeSlider.Value = defaultAudio.VolumePercent;
            }
            else
            {
                _pendingTrack = null;
                AudioFileBox.Text = "No audio selected";
                VolumeSlider.Value = 80;
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Audio Files|*.mp3;*.wav;*.ogg;*.m4a|All Files|*.*",
                Title = "Select Prayer Audio"
            };

            if (dialog.ShowDialog() == true)
            {
                var filePath = dialog.FileName;
                // An existing track with the exact same path is reused, so picking the same file
                // again does not create a duplicate Track.
                var existingTrack = _context.Tracks.FirstOrDefault(t => t.FilePath == filePath);
                
                if (existingTrack == null)
                {
                    existingTrack = new Track
                    {
                        FilePath = filePath,
                        DisplayName = System.IO.Path.GetFileNameWithoutExtension(filePath),
                        TrackType = TrackType.Prayer,
                        IsActive = true,
                        CreatedAt = DateTime.Now
                    };
                    
                    // Quick duration check attempt
                    try { 
                        // If the file cannot be read, the empty catch leaves DurationSeconds at
                        // its default and the track is still accepted. The cast truncates, so
                        // 185.9 seconds is stored as 185.
                        using (var afr = new NAudio.Wave.AudioFileReader(filePath)) 
                        {
                            existingTrack.DurationSeconds = (int)afr.TotalTime.TotalSeconds;
                        }
                    } catch { }
                }

                // A new track is not added to the context here. Only Save_Click stores it, so
                // cancelling the window leaves the database unchanged.
                _pendingTrack = existingTrack;
                AudioFileBox.Text = existingTrack.DisplayName;
            }
        }

        private void TestAudio_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingTrack == null)
            {
                System.Windows.MessageBox.Show("Please select an audio file first.", "No Audio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button works as a toggle: a second click while the preview is playing stops it
            // instead of restarting it.
            if (_testEngine.State == PlaybackState.Playing)
            {
                _testEngine.Stop();
                return;
            }

            try
            {
                // The slider value is divided by 100, so 80 becomes a volume of 0.8.
                _testEngine.Volume = (float)VolumeSlider.Value / 100f;
                _testEngine.LoadTrack(_pendingTrack.FilePath);
                _testEngine.Play();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error playing preview: {ex.Message}", "Playback Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Returns without a message when no prayer is selected.
            if (_selectedPrayer == null) return;

            try
            {
                if (_pendingTrack == null)
                {
                    System.Windows.MessageBox.Show("Please select an audio file.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Ensure track is in DB
                if (_pendingTrack.TrackId == 0)
                {
                    _context.Tracks.Add(_pendingTrack);
                    // A TrackId of 0 marks a track that is not yet stored. Saving it first gives
                    // it the key that the PrayerAudio row below must reference.
                    _context.SaveChanges();
                }

                // An existing default row is updated in place, so the prayer never gets a second
                // default row.
                var defaultAudio = _context.PrayerAudios
                    .FirstOrDefault(pa => pa.PrayerTypeId == _selectedPrayer.PrayerTypeId && pa.IsDefault);

                if (defaultAudio != null)
                {
                    defaultAudio.TrackId = _pendingTrack.TrackId;
                    // The cast drops the fractional part of the slider value, so 72.6 is stored as
                    // 72.
                    defaultAudio.VolumePercent = (int)VolumeSlider.Value;
                }
                else
                {
                    var paudio = new PrayerAudio
                    {
                        PrayerTypeId = _selectedPrayer.PrayerTypeId,
                        TrackId = _pendingTrack.TrackId,
                        VolumePercent = (int)VolumeSlider.Value,
                        IsDefault = true
                    };
                    _context.PrayerAudios.Add(paudio);
                }

                // This one call commits either the update or the new row.
                _context.SaveChanges();
                System.Windows.MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error saving settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing the engine ends any preview still playing. The context goes next, since no
            // handler can run after the window has closed.
            _testEngine.Dispose();
            _context.Dispose();
            base.OnClosed(e);
        }
    }
}
