using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using Microsoft.EntityFrameworkCore;

namespace HotelBGMPlayer.Views
{
    public partial class PlaylistWindow : Window
    {
        private HotelBGMContext _context;
        public ObservableCollection<Playlist> Playlists { get; set; } = new ObservableCollection<Playlist>();

        public PlaylistWindow()
        {
            InitializeComponent();
            _context = new HotelBGMContext();
            DataContext = this;
            LoadData();
        }

        private void LoadData()
        {
            try
            {
                // Tracks are loaded in TrackOrder, and the default playlist is listed first, with
                // the rest sorted by name.
                var playlists = _context.Playlists
                    .Include(p => p.Tracks.OrderBy(t => t.TrackOrder))
                    .OrderByDescending(p => p.IsDefault)
                    .ThenBy(p => p.Name)
                    .ToList();

                Playlists.Clear();
                foreach (var playlist in playlists)
                {
                    Playlists.Add(playlist);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading playlists: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NewPlaylist_Click(object sender, RoutedEventArgs e)
        {
            // This playlist has Id 0 and exists only in memory until it is saved.
            var playlist = new Playlist { Name = "New Playlist" };
            Playlists.Add(playlist);
            PlaylistsListBox.SelectedItem = playlist;
        }

        private async void DeletePlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (PlaylistsListBox.SelectedItem is Playlist playlist)
            {
                if (MessageBox.Show($"Delete playlist '{playlist.Name}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Id 0 means the playlist was never saved, so it is removed from the list
                    // without touching the database.
                    if (playlist.Id != 0)
                    {
                        try
                        {
                             // Delete tracks first
                             var existingTracks = _context.Tracks.Where(t => t.PlaylistId == playlist.Id).ToList();
                             _context.Tracks.RemoveRange(existingTracks);
                             
                             // Delete playlist
                             _context.Playlists.Remove(playlist);
                             await _context.SaveChangesAsync();
                        }
                        catch(Exception ex)
                        {
                             MessageBox.Show($"Error deleting from DB: {ex.Message}");
                             // On a failed delete the playlist stays in the list, so the user can
                             // see that it still exists.
                             return;
                        }
                    }
                    Playlists.Remove(playlist);
                }
            }
        }

        private async void SavePlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (PlaylistsListBox.SelectedItem is Playlist playlist)
            {
                if (string.IsNullOrWhiteSpace(playlist.Name))
                {
                    MessageBox.Show("Please enter a playlist name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // New playlists have Id 0, which FindAsync does not find, so they go down the
                    // add branch.
                    var existingPlaylist = await _context.Playlists.FindAsync(playlist.Id);
                    
                    if (existingPlaylist == null)
                    {
                        // Add new playlist together with the tracks it already holds
                        _context.Playlists.Add(playlist);
                    }
                    else
                    {
                        // Update existing
                        _context.Entry(existingPlaylist).CurrentValues.SetValues(playlist);
                        
                        // Replace the stored tracks with the current collection
                        var oldTracks = await _context.Tracks.Where(t => t.PlaylistId == playlist.Id).ToListAsync();
                        // All stored tracks are deleted and the in-memory ones are added back.
                        // This is how removals made through RemoveTrack_Click reach the database.
                        _context.Tracks.RemoveRange(oldTracks);
                        
                        foreach(var track in playlist.Tracks)
                        {
                            track.PlaylistId = playlist.Id;
                            _context.Tracks.Add(track);
                        }
                    }
                    
                    await _context.SaveChangesAsync();
                    
                    // Refresh to ensure we have DB IDs
                    LoadData();
                    
                    MessageBox.Show("Playlist saved!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error saving playlist: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The context is disposed only through this button. Closing the window another way
            // leaves it undisposed.
            _context.Dispose();
            Close();
        }

        private void AddTrack_Click(object sender, RoutedEventArgs e)
        {
            if (PlaylistsListBox.SelectedItem is Playlist playlist)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Audio Files (*.mp3;*.wav;*.flac;*.m4a;*.wma)|*.mp3;*.wav;*.flac;*.m4a;*.wma|All Files (*.*)|*.*",
                    Multiselect = true,
                    Title = "Select Audio Files"
                };
                

                if (dialog.ShowDialog() == true)
                {
                    foreach (string file in dialog.FileNames)
                    {
                        var track = new Track
                        {
                            FilePath = file,
                            FileName = System.IO.Path.GetFileName(file),
                            TrackOrder = playlist.Tracks.Count + 1,
                            IsActive = true
                        };
                        playlist.Tracks.Add(track);
                    }
                    // Tracks are saved as soon as they are added, unlike removals, which wait for
                    // an explicit save.
                    SaveTimeout_Click(sender, e);
                }
            }
        }

        private void SaveTimeout_Click(object sender, RoutedEventArgs e)
        {
            // Persist the current playlist immediately
             SavePlaylist_Click(sender, e);
        }

        private void RemoveTrack_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is Track track)
            {
                // The owning playlist is found by reference from the button's Tag. The track is
                // removed from memory only, and is not deleted until the playlist is saved.
                var playlist = Playlists.FirstOrDefault(p => p.Tracks.Contains(track));
                if (playlist != null)
                {
                    if (MessageBox.Show($"Remove '{track.FileName}' from playlist?", "Confirm Removal", 
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        playlist.Tracks.Remove(track);
                    }
                }
            }
        }
    }
}
