/*
 * Opens the About view's hyperlinks in the system's default handler, accepting only https URIs and
 * reporting any failure, including a rejected scheme, in an error dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Navigation;

namespace QUADETRA.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void ExternalLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Any other scheme throws here, so the catch shows it like a launch failure.
                if (e.Uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidOperationException("Only secure web links can be opened.");
                }

                // UseShellExecute lets the operating system choose the handler for the URL.
                var startInfo = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to open the link.\n\n" + ex.Message,
                    "Link Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
