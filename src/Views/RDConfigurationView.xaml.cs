/*
 * Shows the contents of a fixed RD service configuration file and offers two buttons that switch
 * the service into one of two modes through ServiceHelper. After a mode change the file is read
 * again, so the text box reflects the result. Mode changes run on a worker thread, with all three
 * buttons disabled until the work finishes or fails, so no second action can start in the
 * meantime.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QUADETRA.Services;

namespace QUADETRA.Views
{
    public partial class RDConfigurationView : UserControl
    {
        public RDConfigurationView()
        {
            InitializeComponent();
            ReadConfiguration();
        }

        private void ReadConfiguration()
        {
            try
            {
                // The path is fixed. When the file is missing, the text box shows the path so the
                // user can see where the view looked.
                string path =
                    @"C:\IdemiaL1RdService\RDService\config_settings.xml";

                if (!File.Exists(path))
                {
                    txtConfiguration.Text =
                        "Configuration file not found.\n\n" +
                        path;

                    return;
                }

                txtConfiguration.Text =
                    File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void btnReadConfig_Click(object sender, RoutedEventArgs e)
        {
            ReadConfiguration();
        }

        private async void btnSBI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetButtonsEnabled(false);

                // Runs the ServiceHelper call off the UI thread so the window stays responsive.
                // The await returns to the UI thread, which ReadConfiguration and the message box
                // need because they touch controls.
                await Task.Run(() => ServiceHelper.StartSBIService());

                // Reading after the await shows the file as it is once the mode switch has
                // finished.
                ReadConfiguration();

                MessageBox.Show(
                    "SBI Mode applied successfully.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs in finally so the buttons come back even when the switch throws.
                SetButtonsEnabled(true);
            }
        }

        private async void btnOther_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetButtonsEnabled(false);

                // Same flow as the SBI handler, with the other ServiceHelper mode call.
                await Task.Run(() => ServiceHelper.StartOtherService());

                ReadConfiguration();

                MessageBox.Show(
                    "Other Applications Mode applied successfully.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// The Read button is included as well, so the file is not reloaded while a switch is still
        /// running.
        /// </summary>
        private void SetButtonsEnabled(bool isEnabled)
        {
            btnReadConfig.IsEnabled = isEnabled;
            btnSBI.IsEnabled = isEnabled;
            btnOther.IsEnabled = isEnabled;
        }
    }
}
