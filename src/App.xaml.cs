using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Views;
using Microsoft.EntityFrameworkCore;

namespace HotelBGMPlayer
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            try
            {
                // 1. Prepare App Data Folder
                var appDataPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "HotelBGMPlayer"
                );

                if (!System.IO.Directory.Exists(appDataPath))
                    System.IO.Directory.CreateDirectory(appDataPath);

                // 2. setup Database
                using (var context = new HotelBGMContext())
                {
                    // Only an old schema (SQLITE_ERROR: no such table or column) drops the whole
                    // database file and recreates it. Any other failure, such as a locked file,
                    // goes to the outer catch and leaves the data in place.
                    try 
                    {
                        // Just ensure file exists, don't wipe data.
                        context.Database.EnsureCreated();

                        // Verify tables exist.
                        context.PrayerTypes.FirstOrDefault();
                        // Each probe query fails when its table or a mapped column is missing,
                        // which is how an older schema gets detected here.
                        context.Playlists.FirstOrDefault();
                        context.PrayerSchedules.FirstOrDefault();
                        context.Settings.FirstOrDefault();
                    }
                    catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 1)
                    {
                        // Schema Check Failed (Columns missing). FORCE DELETE logic.
                        context.Database.EnsureDeleted();
                        context.Database.EnsureCreated();
                    }

                    // Ensure Models are seeded
                    DatabaseInitializer.Initialize(context);

                    // CLEANUP: Remove logs older than 30 days
                    try
                    {
                        // The cutoff is formatted as text because SQLite compares these timestamps
                        // as strings. This only orders correctly while logs are stored in the same
                        // "yyyy-MM-dd HH:mm:ss" form. For example, 2024-03-31 10:00:00 gives a
                        // cutoff of 2024-03-01 10:00:00.
                        var thirtyDaysAgo = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
                        // The doubled braces leave a literal {0} in the SQL, so the cutoff is
                        // passed as a parameter and not spliced into the text. Any failure is
                        // ignored so that cleanup can never block startup.
                        context.Database.ExecuteSqlRaw($"DELETE FROM SystemLogs WHERE Timestamp < {{0}}", thirtyDaysAgo);
                    }
                    catch {}
                }
            }
            catch (Exception ex)
            {
                string msg = "Database initialization error: " + ex.Message;
                // Database errors often wrap the real cause, for example the one from
                // DatabaseInitializer, so the inner message is shown as well.
                if (ex.InnerException != null) msg += "\n\nDetails: " + ex.InnerException.Message;
                MessageBox.Show(msg, "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Continue to launch the main window so the user can see the status
            }
            
            // Launch Main Window
            try 
            {
                var mainWindow = new MainWindow();
                MainWindow = mainWindow;
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Critical error starting application: {ex.Message}\n\n{ex.StackTrace}", 
                    "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown is reached only if the window could not be created or shown. Database
                // errors above do not end the app.
                Shutdown();
            }
        }
    }
}
