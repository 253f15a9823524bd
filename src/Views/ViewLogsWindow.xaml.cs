/*
 * Shows log entries read through a LoggingService in a grid, filtered by a date range and an
 * optional event type. The constructor creates one database context, hands it to the service,
 * fills the filters and loads once. Refresh reloads with the current filter values, and Clear,
 * after confirmation, asks the service to remove logs past 30 days and then reloads. The context
 * is disposed when the window closes.
 */
using System.Linq;
using System.Windows;
using HotelBGMPlayer.Data;
using HotelBGMPlayer.Models;
using HotelBGMPlayer.Services;

namespace HotelBGMPlayer.Views
{
    public partial class ViewLogsWindow : Window
    {
        /// <summary>
        /// Shared with the logging service for the window's whole life, so it is disposed only in
        /// OnClosed, after every load or clear could have used it.
        /// </summary>
        private readonly HotelBGMContext _context;
        private readonly LoggingService _loggingService;

        public ViewLogsWindow()
        {
            InitializeComponent();
            _context = new HotelBGMContext();
            _loggingService = new LoggingService(_context);
            
            InitializeFilters();
            LoadLogs();
        }

        private void InitializeFilters()
        {
            // Default range: from yesterday through today
            FromDatePicker.SelectedDate = System.DateTime.Today.AddDays(-1);
            ToDatePicker.SelectedDate = System.DateTime.Today;

            var eventTypes = System.Enum.GetValues(typeof(LogEventType)).Cast<LogEventType>().ToList();
            // This entry is a string at index 0, so choosing it fails the LogEventType pattern
            // test in LoadLogs and leaves the event filter null.
            EventTypeComboBox.Items.Add("All Events");
            foreach (var type in eventTypes)
            {
                EventTypeComboBox.Items.Add(type);
            }
            EventTypeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Nothing awaits this async void method, so every failure has to be caught and shown here.
        /// </summary>
        private async void LoadLogs()
        {
            try
            {
                StatusText.Text = "Loading logs...";
                // Clearing the source first keeps old rows from showing while the query runs.
                LogsDataGrid.ItemsSource = null;

                System.DateTime? from = FromDatePicker.SelectedDate;
                // The 'To' should be end of day
                System.DateTime? to = ToDatePicker.SelectedDate?.AddDays(1).AddTicks(-1);
                
                LogEventType? eventType = null;
                if (EventTypeComboBox.SelectedItem is LogEventType selected)
                {
                    eventType = selected;
                }

                var logs = await _loggingService.GetLogsAsync(from, to, eventType);
                LogsDataGrid.ItemsSource = logs;
                StatusText.Text = $"Loaded {logs.Count} logs.";
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error loading logs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Error loading logs.";
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadLogs();
        }

        private async void ClearLogs_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("This will delete logs older than 30 days. Continue?", "Confirm Clear", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // As in LoadLogs, a failure is shown here and never leaves the async void handler.
                try
                {
                    await _loggingService.ClearOldLogsAsync(30);
                    MessageBox.Show("Old logs cleared successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The reload handles its own errors, so a failed reload never reaches the
                    // catch below.
                    LoadLogs();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Error clearing logs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            _context.Dispose();
            base.OnClosed(e);
        }
    }
}
