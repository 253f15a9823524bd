/*
 * Dialog code-behind whose only handler closes the window.
 */
using System.Windows;

namespace HotelBGMPlayer.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
