/*
 * Modal editor for playlists and their tracks, backed by its own database context that lives as
 * long as the window. Selecting a playlist reloads it with its items and tracks into
 * _selectedPlaylist, which fills the detail fields and the track grid. The add, remove and save
 * handlers change entities through the context, save at once and then refresh the list or the
 * grid. Each added file reuses a Track with the same path or creates a new one. Each new item gets
 * the next sort order after the current highest.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using NAudio.Wave;

namespace HotelBGMPlayer.Views
{
    public partial class PlaylistWindow : Window
    {
        private readonly HotelBGMContext _context;
        /// <summary>
        /// Holds the copy re-queried with its items and tracks, not the list box item itself. When
        /// it is null the detail panel is hidden.
        /// </summary>
        private Playlist? _selectedPlaylist;

        public PlaylistWindow()
        {
            InitializeComponent();
            _context = new HotelBGMContext();
            // EnsureCreated creates the schema only if it is missing and leaves existing data
            // alone.
            _context.Database.EnsureCreated(); // Ensure database exists
            LoadPlaylists();
        }

        private void LoadPlaylists()
        {
            var playlists = _context.Playlists.OrderBy(p => p.Name).ToList();
            PlaylistsListBox.ItemsSource = playlists;
        }

        private void PlaylistsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var item = PlaylistsListBox.SelectedItem;
            // LoadPlaylists fills the list without related rows, so the selected playlist is
            // queried again with Include and ThenInclude to load PlaylistItems and each Track
            // before the grid shows them.
            if (item is Playlist playlist)
            {
                // Refresh to get tracks
                _selectedPlaylist = _context.Playlists
                    .Include(p => p.PlaylistItems)
                    .ThenInclude(pi => pi.Track)
                    .FirstOrDefault(p => p.PlaylistId == playlist.PlaylistId);

                if (_selectedPlaylist != null)
                {
                    DetailsPanel.Visibility = Visibility.Visible;
                    NameTextBox.Text = _selectedPlaylist.Name;
                    DescriptionTextBox.Text = _selectedPlaylist.Description;
                    IsDefaultCheckBox.IsChecked = _selectedPlaylist.IsDefault;
                    RefreshTracksList();
                }
            }
            else
            {
                DetailsPanel.Visibility = Visibility.Collapsed;
                _selectedPlaylist = null;
            }
        }

        private void RefreshTracksList()
        {
            if (_selectedPlaylist != null)
            {
                // The grid order follows the stored SortOrder values, not the order in which items
                // were loaded or added.
                var tracks = _selectedPlaylist.PlaylistItems.OrderBy(pi => pi.SortOrder).ToList();
                TracksDataGrid.ItemsSource = tracks;
            }
        }

        private void AddPlaylist_Click(object sender, RoutedEventArgs e)
        {
            var newPlaylist = new Playlist
            {
                Name = "New Playlist",
                Description = "Created " + System.DateTime.Now.ToString("g"),
                IsActive = true
            };

            _context.Playlists.Add(newPlaylist);
            // The save must come before the reselect below, which looks the playlist up by its
            // PlaylistId.
            _context.SaveChanges();
            LoadPlaylists();
            
            // Select the new playlist
            PlaylistsListBox.SelectedValue = newPlaylist.PlaylistId;
        }

        private void DeletePlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (PlaylistsListBox.SelectedItem is Playlist selected)
            {
                if (MessageBox.Show($"Are you sure you want to delete '{selected.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The row is fetched again by key from the context, and it is removed and
                    // saved only after the user answers Yes.
                    var playlist = _context.Playlists.Find(selected.PlaylistId);
                    if (playlist != null)
                    {
                        _context.Playlists.Remove(playlist);
                        _context.SaveChanges();
                        LoadPlaylists();
                    }
                }
            }
        }

        private void AddTracks_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPlaylist == null) return;

            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Audio Files|*.mp3;*.wav;*.ogg;*.m4a|All Files|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                // Numbering continues after the highest existing SortOrder. For example, items at
                // 1, 2 and 5 give new items 6 and 7, and an empty playlist starts at 1.
                int sortOrder = _selectedPlaylist.PlaylistItems.Any() ? _selectedPlaylist.PlaylistItems.Max(pi => pi.SortOrder) : 0;

                foreach (var filename in dlg.FileNames)
                {
                    // 1. Get or Create Track
                    var track = _context.Tracks.FirstOrDefault(t => t.FilePath == filename);
                    if (track == null)
                    {
                        track = new Track
                        {
                            FilePath = filename,
                            DisplayName = System.IO.Path.GetFileNameWithoutExtension(filename),
                            TrackType = TrackType.Background,
                            IsActive = true,
                            CreatedAt = System.DateTime.Now
                        };

                        // Try to get duration
                        try
                        {
                            // The duration is read by opening the file with NAudio, and the cast
                            // drops the fraction, so 215.8 seconds is stored as 215. On any read
                            // error, DurationSeconds keeps its default.
                            using (var reader = new AudioFileReader(filename))
                            {
                                track.DurationSeconds = (int)reader.TotalTime.TotalSeconds;
                            }
                        }
                        catch { /* ignore metadata error */ }

                        _context.Tracks.Add(track);
                    }

                    // 2. Add to Playlist
                    sortOrder++;
                    var playlistItem = new PlaylistItem
                    {
                        Playlist = _selectedPlaylist,
                        Track = track,
                        SortOrder = sortOrder
                    };
                    // New tracks and items are all written by the single SaveChanges below, so if
                    // it fails, none of the chosen files are saved.
                    _context.PlaylistItems.Add(playlistItem);
                }

                _context.SaveChanges();
                // EF relationship fixup adds the new items to _selectedPlaylist.PlaylistItems, so
                // the grid shows them without a reload.
                RefreshTracksList();
            }
        }

        private void RemoveTrack_Click(object sender, RoutedEventArgs e)
        {
            if (TracksDataGrid.SelectedItem is PlaylistItem selectedItem)
            {
                _context.PlaylistItems.Remove(selectedItem);
                _context.SaveChanges();
                
                // Refresh local object
                var id = _selectedPlaylist!.PlaylistId;
                // The playlist is reloaded after the removal so the grid matches the saved state.
                // First throws if the playlist no longer exists.
                _selectedPlaylist = _context.Playlists
                    .Include(p => p.PlaylistItems)
                    .ThenInclude(pi => pi.Track)
                    .First(p => p.PlaylistId == id);
                    
                RefreshTracksList();
            }
        }

        private void SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPlaylist != null)
            {
                _selectedPlaylist.Name = NameTextBox.Text;
                _selectedPlaylist.Description = DescriptionTextBox.Text;
                
                // Other defaults are cleared only when the check box makes a non-default playlist
                // the default, so saving here leaves just one playlist marked default.
                if (IsDefaultCheckBox.IsChecked == true && !_selectedPlaylist.IsDefault)
                {
                    // Unset other defaults
                    var others = _context.Playlists.Where(p => p.IsDefault && p.PlaylistId != _selectedPlaylist.PlaylistId);
                    foreach (var other in others)
                    {
                        other.IsDefault = false;
                    }
                }
                _selectedPlaylist.IsDefault = IsDefaultCheckBox.IsChecked == true;
                _selectedPlaylist.UpdatedAt = DateTime.Now;
                
                _context.SaveChanges();
                
                MessageBox.Show("Playlist saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadPlaylists(); // Refresh list name
                // Reselecting fires SelectionChanged, which queries the playlist again and refills
                // the details and the grid.
                PlaylistsListBox.SelectedValue = _selectedPlaylist.PlaylistId; // Reselect
            }
        }
        
        protected override void OnClosed(EventArgs e)
        {
            // The window owns this context, so it is disposed here on close.
            _context.Dispose();
            base.OnClosed(e);
        }
    }
}
