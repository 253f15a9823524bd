/*
 * Edits the prayer start times stored for one calendar day and writes them back to the database
 * through HotelBGMContext. Picking a date loads that day's rows into _scheduleItems, one per
 * active prayer type, and the grid binds to that list. Save, copy-previous and apply-to-range all
 * read or change the same list. CSV import, Qatar sync and the calculation dialog write to the
 * database first and then reload the selected day. Each database operation opens its own
 * short-lived context, and "today" is always the Qatar calendar date rather than the machine's
 * local date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using System.IO;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;

namespace HotelBGMPlayer.Views
{
    public partial class PrayerScheduleWindow : Window
    {
        /// <summary>
        /// Resolved once per process and shared by every call to QatarToday.
        /// </summary>
        private static readonly TimeZoneInfo QatarTz = GetQatarTimeZone();

        /// <summary>
        /// Converts the machine's local clock to Qatar time before dropping the time part. For
        /// example, a machine at 23:30 UTC reads 02:30 in Qatar and returns the next calendar day.
        /// </summary>
        private static DateTime QatarToday()
        {
            return TimeZoneInfo.ConvertTime(DateTime.Now, QatarTz).Date;
        }

        /// <summary>
        /// Tries the Windows id first, then the IANA id, then builds a zone, so the lookup never
        /// throws.
        /// </summary>
        private static TimeZoneInfo GetQatarTimeZone()
        {
            // Windows + .NET: "Arab Standard Time" is the standard id for Qatar.
            // If unavailable on a given machine, fall back to a custom +03:00 tz.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
            }
            catch
            {
                try
                {
                    // Attempt to fallback to Asia/Qatar just in case some Linux/custom env
                    return TimeZoneInfo.FindSystemTimeZoneById("Asia/Qatar");
                }
                catch
                {
                    // Fixed three-hour offset with no adjustment rules, built only when neither
                    // system lookup succeeds.
                    return TimeZoneInfo.CreateCustomTimeZone("Qatar Custom", TimeSpan.FromHours(3), "Arabia Standard Time (Qatar)", "Arabia Standard Time");
                }
            }
        }

        /// <summary>
        /// One row per active prayer type for the selected date. The grid edits these objects in
        /// place, and Save, CopyPrevious and ApplyRange read them, so they must belong to the
        /// currently selected date.
        /// </summary>
        private List<ScheduleViewModel> _scheduleItems = new();

        public PrayerScheduleWindow()
        {
            // The picker exists only after InitializeComponent, so the start date is set
            // afterwards.
            InitializeComponent();
            // Always start on "today" (Qatar time).
            ScheduleDatePicker.SelectedDate = QatarToday();
        }

        /// <summary>
        /// The handler is async void, so any exception is caught here rather than left unhandled on
        /// the dispatcher. A cleared picker loads nothing and leaves the grid as it was.
        /// </summary>
        private async void ScheduleDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (ScheduleDatePicker.SelectedDate.HasValue)
                {
                    await LoadScheduleAsync(ScheduleDatePicker.SelectedDate.Value);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading schedule: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds rows from the active prayer types in SortOrder, not from the stored rows. Stored
        /// rows for inactive types are not shown, and a type with no row for the day appears as
        /// "00:00", zero and enabled.
        /// </summary>
        private async Task LoadScheduleAsync(DateTime date)
        {
            using var context = new HotelBGMContext();

            var prayerTypes = await context.PrayerTypes
                .Where(pt => pt.IsActive)
                .OrderBy(pt => pt.SortOrder)
                .ToListAsync();

            // Diagnostic: Log scheduled dates
            var scheduleDates = await context.PrayerSchedules
                .Select(ps => ps.Date)
                .Distinct()
                .OrderByDescending(d => d)
                .Take(5)
                .ToListAsync();
            // Debug output only; it does not affect the rows built below.
            System.Diagnostics.Debug.WriteLine($"Last 5 scheduled dates in database: {string.Join(", ", scheduleDates.Select(d => d.ToShortDateString()))}");

            // Matches on the date part, so a stored value carrying a time of day still belongs to
            // its day.
            var dbSchedule = await context.PrayerSchedules
                .Where(ps => ps.Date.Date == date.Date)
                .ToListAsync();
            System.Diagnostics.Debug.WriteLine($"Found {dbSchedule.Count} schedule items for date {date:yyyy-MM-dd}");

            // Cleared after the last query, so a load started while this one waited cannot add
            // its rows to the same list as well.
            _scheduleItems.Clear();

            foreach (var pt in prayerTypes)
            {
                // If a day holds several rows for one prayer type, only the first is shown.
                var entry = dbSchedule.FirstOrDefault(s => s.PrayerTypeId == pt.PrayerTypeId);
                
                // Safe conversion of TimeSpan to string
                string timeStr = "00:00";
                if (entry != null)
                {
                    try
                    {
                        // Whole hours come from TotalHours, so a start time of 1.02:30 shows as
                        // "26:30" rather than "02:30".
                        var hours = (int)entry.StartTime.TotalHours;
                        var minutes = entry.StartTime.Minutes;
                        timeStr = $"{hours:D2}:{minutes:D2}";
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error converting TimeSpan to string: {ex.Message}");
                        timeStr = "00:00";
                    }
                }

                // DisplayName is used when present, otherwise Name. IsEnabled defaults to true for
                // types with no stored row.
                _scheduleItems.Add(new ScheduleViewModel
                {
                    PrayerTypeId = pt.PrayerTypeId,
                    PrayerName = pt.DisplayName ?? pt.Name,
                    TimeString = timeStr,
                    StartTime = entry?.StartTime ?? TimeSpan.Zero,
                    IsEnabled = entry?.Enabled ?? true,
                    SortOrder = pt.SortOrder
                });
            }
            // Reassigning the same list instance would not change the property, so it is cleared
            // first to make the grid re-read the list.
            ScheduleGrid.ItemsSource = null;
            ScheduleGrid.ItemsSource = _scheduleItems;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected date there is nothing to save, and no message is shown.
            if (ScheduleDatePicker.SelectedDate == null) return;
            var date = ScheduleDatePicker.SelectedDate.Value;

            try
            {
                // Every row is validated before the database is touched, so one bad time such as
                // "ab:cd" saves nothing at all.
                foreach (var item in _scheduleItems)
                {
                    if (!TimeSpan.TryParse(item.TimeString, out _))
                    {
                        MessageBox.Show($"Invalid time format for {item.PrayerName}. Use HH:mm (e.g., 14:30)", 
                            "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                using var context = new HotelBGMContext();
                // Saving replaces the day: all existing rows for the date, matched on the date part
                // as the load does, are removed and the rows are re-added in the same SaveChanges
                // call.
                var existing = await context.PrayerSchedules.Where(ps => ps.Date.Date == date.Date).ToListAsync();
                // Removals and additions are only staged here. Nothing reaches the database before
                // SaveChangesAsync, so a failure leaves the day as it was.
                context.PrayerSchedules.RemoveRange(existing);
                
                foreach (var item in _scheduleItems)
                {
                    // All rows passed validation above, so every row is written. Date is the
                    // picker value as selected.
                    if (TimeSpan.TryParse(item.TimeString, out var timeSpan))
                    {
                        context.PrayerSchedules.Add(new PrayerSchedule
                        {
                            Date = date,
                            PrayerTypeId = item.PrayerTypeId,
                            StartTime = timeSpan,
                            Enabled = item.IsEnabled
                        });
                    }
                }
                await context.SaveChangesAsync();
                MessageBox.Show("Schedule saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving schedule: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The button stays disabled while the sync runs. The status text turns orange while
        /// working, then green or red, and is cleared three seconds after the outcome.
        /// </summary>
        private async void SyncQatar_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            button.IsEnabled = false;
            SyncStatusText.Text = "Syncing...";
            SyncStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));

            try
            {
                // The sync and its manager live entirely on a worker thread. ConfigureAwait(true)
                // brings the continuation back to the UI thread, which the control updates below
                // require.
                var source = await Task.Run(async () =>
                {
                    using var manager = new PrayerSyncManager();
                    return await manager.SyncTodayAsync().ConfigureAwait(false);
                }).ConfigureAwait(true);

                // Computed after the sync finishes, so the reload targets the Qatar day current at
                // that moment.
                var qatarDate = QatarToday();

                // If user is viewing today, reload; otherwise jump to today.
                if (ScheduleDatePicker.SelectedDate == qatarDate)
                    await LoadScheduleAsync(qatarDate);
                else
                    ScheduleDatePicker.SelectedDate = qatarDate;

                SyncStatusText.Text = "✓ Synced";
                SyncStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                
                MessageBox.Show(
                    $"Prayer times synced successfully from {source}.\n\nShowing schedule for Qatar date: {qatarDate:yyyy-MM-dd}",
                    "Success", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SyncStatusText.Text = "✗ Sync failed";
                SyncStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
                
                MessageBox.Show(
                    $"Error: {ex.Message}\n\n" +
                    $"Error Type: {ex.GetType().Name}\n\n" +
                    $"This could be due to:\n" +
                    $"• Internet connection issues\n" +
                    $"• Firewall blocking the prayer times API\n" +
                    $"• Network restrictions\n\n" +
                    $"Check the diagnostics file at:\n" +
                    $"%LocalAppData%\\HotelBGMPlayer\\sync_diagnostics_*.json",
                    "Sync Error", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = true;
                // The button is already re-enabled here, so only the status text waits the three
                // seconds before being cleared.
                await Task.Delay(3000).ConfigureAwait(true);
                SyncStatusText.Text = "";
            }
        }

        /// <summary>
        /// Runs its query synchronously on the UI thread. It changes only the in-memory rows, which
        /// reach the database only when Save is clicked. Rows with no match on the previous day
        /// keep their current values.
        /// </summary>
        private void CopyPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (ScheduleDatePicker.SelectedDate == null) return;
            var date = ScheduleDatePicker.SelectedDate.Value;
            // The day before the picker value; the query below compares it with the date part of
            // stored values.
            var prevDate = date.AddDays(-1);

            using var context = new HotelBGMContext();
            var prevSchedule = context.PrayerSchedules.Include(ps => ps.PrayerType).Where(ps => ps.Date.Date == prevDate).ToList();
            
            if (!prevSchedule.Any())
            {
                MessageBox.Show("No schedule found for the previous day.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (var item in _scheduleItems)
            {
                var match = prevSchedule.FirstOrDefault(p => p.PrayerTypeId == item.PrayerTypeId);
                if (match != null)
                {
                    try
                    {
                        // The "hh" component is hours within a day, 0 to 23, so 05:15 becomes
                        // "05:15".
                        item.TimeString = match.StartTime.ToString(@"hh\:mm");
                        item.IsEnabled = match.Enabled;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error copying time: {ex.Message}");
                    }
                }
            }
            // The row objects were changed in place, so the grid is refreshed to re-read their
            // properties.
            ScheduleGrid.Items.Refresh();
        }

        /// <summary>
        /// The import writes straight to the database, so the selected day is reloaded afterwards
        /// to show any imported rows for it.
        /// </summary>
        private async void ImportCSV_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                Title = "Import Prayer Schedule"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    await ProcessCSVAsync(dialog.FileName);
                    MessageBox.Show("Import completed successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (ScheduleDatePicker.SelectedDate != null)
                        await LoadScheduleAsync(ScheduleDatePicker.SelectedDate.Value);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error importing CSV: " + ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Expects a header line, then one line per date. Column 0 holds a date, and each later
        /// column whose header equals a prayer type's Name or DisplayName, ignoring case, holds
        /// that prayer's time. Unmatched columns are ignored, and the whole file is written in one
        /// SaveChanges on a worker thread.
        /// </summary>
        private async Task ProcessCSVAsync(string filePath)
        {
            await Task.Run(async () =>
            {
                var lines = await File.ReadAllLinesAsync(filePath);
                // A header alone, or an empty file, is rejected before any database work.
                if (lines.Length < 2) throw new Exception("File is empty or missing headers.");

                // Fields are separated at every comma, and quotes get no special treatment.
                var headers = lines[0].Split(',');
                using var context = new HotelBGMContext();
                // All prayer types are loaded, inactive ones included, unlike the grid load.
                var prayerTypes = await context.PrayerTypes.ToListAsync();

                var columnMap = new Dictionary<int, PrayerType>();
                // Column 0 is reserved for the date. Header "Date,X,Other" maps only column 1, and
                // only if some type is named X.
                for (int i = 1; i < headers.Length; i++)
                {
                    var header = headers[i].Trim();
                    var pt = prayerTypes.FirstOrDefault(p => 
                        string.Equals(p.Name, header, StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(p.DisplayName, header, StringComparison.OrdinalIgnoreCase));
                    if (pt != null) columnMap[i] = pt;
                }

                // Nothing is cleared or written when no header column matches a prayer type.
                if (!columnMap.Any()) throw new Exception("No matching prayer columns found in CSV header.");

                var newSchedules = new List<PrayerSchedule>();
                var datesToClear = new HashSet<DateTime>();

                for (int i = 1; i < lines.Length; i++)
                {
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var values = line.Split(',');
                    // Blank lines, lines with a single field and lines whose first field does not
                    // parse as a date under the current culture are all skipped without a message.
                    if (values.Length < 2) continue;

                    if (!DateTime.TryParse(values[0], out var date)) continue;
                    // A date is queued for clearing even when none of its times parse. A line
                    // "D,abc" deletes D's stored rows and adds none.
                    datesToClear.Add(date);

                    foreach (var kvp in columnMap)
                    {
                        // Short lines simply lack the trailing prayer columns.
                        if (kvp.Key >= values.Length) continue;
                        if (TimeSpan.TryParse(values[kvp.Key].Trim(), out var time))
                        {
                            // Imported rows are always enabled. If a date appears on two lines,
                            // rows from both lines are added.
                            newSchedules.Add(new PrayerSchedule
                            {
                                Date = date,
                                PrayerTypeId = kvp.Value.PrayerTypeId,
                                StartTime = time,
                                Enabled = true
                            });
                        }
                    }
                }

                // Stored rows are matched on their full Date value against the set of parsed
                // dates. They are removed and the new rows added in the same SaveChanges call.
                var existing = await context.PrayerSchedules.Where(ps => datesToClear.Contains(ps.Date)).ToListAsync();
                context.PrayerSchedules.RemoveRange(existing);
                context.PrayerSchedules.AddRange(newSchedules);
                await context.SaveChangesAsync();
            });
        }

        /// <summary>
        /// Copies the current grid rows onto every day from the selected date through the end date.
        /// It validates first, asks for confirmation, writes all days in one SaveChanges, then
        /// reloads the start date.
        /// </summary>
        private async void ApplyRange_Click(object sender, RoutedEventArgs e)
        {
            if (ScheduleDatePicker.SelectedDate == null) return;
            if (RangeEndDatePicker.SelectedDate == null)
            {
                MessageBox.Show("Please select an end date for the range.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var startDate = ScheduleDatePicker.SelectedDate.Value;
            var endDate = RangeEndDatePicker.SelectedDate.Value;

            // The range needs at least two days. An end date equal to the start date is rejected.
            if (endDate <= startDate)
            {
                MessageBox.Show("End date must be after the currently selected date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Pushes any cell still being edited into its row object, so the validation below
            // reads the value the user just typed.
            ScheduleGrid.CommitEdit(DataGridEditingUnit.Row, true);

            foreach (var item in _scheduleItems)
            {
                if (!TimeSpan.TryParse(item.TimeString, out _))
                {
                    MessageBox.Show($"Invalid time format for {item.PrayerName}.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            var result = MessageBox.Show($"This will overwrite the schedule from {startDate.ToShortDateString()} to {endDate.ToShortDateString()}. Continue?",
                "Confirm Bulk Apply", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                // A snapshot is taken on the UI thread before Task.Run, so the worker never
                // touches the list the grid edits. Parse is safe because every TimeString was
                // validated above.
                var templateItems = _scheduleItems.Select(i => new {
                    i.PrayerTypeId,
                    StartTime = TimeSpan.Parse(i.TimeString),
                    IsEnabled = i.IsEnabled
                }).ToList();

                await Task.Run(async () =>
                {
                    using var context = new HotelBGMContext();
                    var currentDate = startDate.Date;
                    var finalDate = endDate.Date;

                    // The range is inclusive. For start D and end D+2, days D, D+1 and D+2 are
                    // cleared and rewritten, the start day included.
                    while (currentDate <= finalDate)
                    {
                        // Each day's old rows are found on the date part, the same way the grid
                        // load matches them.
                        var existing = await context.PrayerSchedules.Where(ps => ps.Date.Date == currentDate).ToListAsync();
                        if (existing.Any())
                        {
                            context.PrayerSchedules.RemoveRange(existing);
                        }

                        foreach (var t in templateItems)
                        {
                            context.PrayerSchedules.Add(new PrayerSchedule
                            {
                                Date = currentDate,
                                PrayerTypeId = t.PrayerTypeId,
                                StartTime = t.StartTime,
                                Enabled = t.IsEnabled
                            });
                        }
                        currentDate = currentDate.AddDays(1);
                    }
                    // One SaveChanges covers every day, so a failure writes none of the range.
                    await context.SaveChangesAsync();
                });

                MessageBox.Show("Schedule applied to range successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadScheduleAsync(startDate);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error applying to range: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only a dialog closed with a true result reloads the selected day.
        /// </summary>
        private async void AutoCalculate_Click(object sender, RoutedEventArgs e)
        {
            var calcWindow = new PrayerCalculationWindow { Owner = this };
            if (calcWindow.ShowDialog() == true)
            {
                if (ScheduleDatePicker.SelectedDate != null)
                    await LoadScheduleAsync(ScheduleDatePicker.SelectedDate.Value);
            }
        }

        /// <summary>
        /// Sends one GET request to the address the sync uses and reports whether it answered
        /// within ten seconds. It writes nothing to the schedule.
        /// </summary>
        private async void TestConnection_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            button.IsEnabled = false;

            try
            {
                var result = await Task.Run(async () =>
                {
                    // The same address that sync asks.
                    var apiUrl = await QatarMoiService.GetApiUrlAsync();

                    // A new client per test, disposed when the lambda ends.
                    using var client = new System.Net.Http.HttpClient();
                    client.Timeout = System.TimeSpan.FromSeconds(10);
                    
                    try
                    {
                        // The address is concatenated as returned, so it must end with a separator
                        // for "timings" to form a valid path.
                        var url = $"{apiUrl}timings?latitude=25.2854&longitude=51.5310&method=10";
                        await client.GetStringAsync(url);
                        // The string? cast gives all three return statements one tuple type, so
                        // the lambda's result type can be inferred.
                        return (Success: true, Message: "✓ Connection successful!\n\nThe prayer times API is accessible from this PC.\n\nIf sync still fails, check the diagnostics logs.", Error: (string?)null);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        // An HttpClient timeout surfaces as TaskCanceledException, which is why it
                        // is caught before the general case.
                        return (Success: false, Message: "✗ Connection timeout!\n\nThe API is not responding (slow connection or firewall blocking).", Error: "Timeout after 10 seconds");
                    }
                    // Also an address in PrayerApiUrl that is not a valid http(s) URL.
                    catch (Exception ex)
                    {
                        return (Success: false, Message: $"✗ Connection failed!\n\nCannot reach prayer times API.", Error: ex.Message);
                    }
                });

                // The finally block re-enables the button.
                if (result.Success)
                {
                    MessageBox.Show(result.Message, "Connection Test - Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"{result.Message}\n\n" +
                        $"Error: {result.Error}\n\n" +
                        $"Possible causes:\n" +
                        $"• Firewall blocking https://api.aladhan.com\n" +
                        $"• No internet connection\n" +
                        $"• Corporate network restrictions\n\n" +
                        $"Solution: The app will use local calculation instead.",
                        "Connection Test - Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the text of the newest sync diagnostics file from the local application data
        /// folder. Any read error is reported in a message box rather than thrown.
        /// </summary>
        private void ViewDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                var diagnosticsDir = System.IO.Path.Combine(localAppData, "HotelBGMPlayer");

                if (!System.IO.Directory.Exists(diagnosticsDir))
                {
                    MessageBox.Show(
                        $"Diagnostics folder not found.\n\nExpected location:\n{diagnosticsDir}",
                        "Diagnostics",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var files = System.IO.Directory.GetFiles(diagnosticsDir, "sync_diagnostics_*.json");
                if (files.Length == 0)
                {
                    MessageBox.Show(
                        $"No diagnostics files found.\n\nRun 'Sync Qatar MOI' first to generate diagnostics.\n\nFolder: {diagnosticsDir}",
                        "Diagnostics",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Chooses the file whose name sorts last, so the file names must sort in creation
                // order for this to pick the newest.
                var latestFile = files.OrderByDescending(f => f).First();
                var content = System.IO.File.ReadAllText(latestFile);
                
                MessageBox.Show(
                    $"Latest Sync Diagnostics:\n\n{content}\n\nFile: {latestFile}",
                    "Sync Diagnostics",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error reading diagnostics: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes without saving, so unsaved edits in the grid are discarded.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Nothing needs releasing here, because every method creates and disposes its own context.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }
    }
}
