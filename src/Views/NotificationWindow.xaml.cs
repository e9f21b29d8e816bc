/*
 * A small window that shows a title and a message and closes itself about three seconds after it
 * has loaded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace QUADETRA.Views
{
    public partial class NotificationWindow : Window
    {
        public NotificationWindow(string title, string message)
        {
            InitializeComponent();

            txtTitle.Text = title;
            txtMessage.Text = message;

            Loaded += NotificationWindow_Loaded;
        }

        private async void NotificationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The delay starts at Loaded, so the three seconds count from when the window appears.
            await Task.Delay(3000);
            Close();
        }
    }
}
