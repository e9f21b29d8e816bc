/*
 * Shows whether three fixed Windows services are installed and running, in a grid, and lets the
 * user copy that grid as a plain-text report. GetStatus asks ServiceHelper first whether a service
 * exists and then whether it is running. The constructor and the Refresh button both rebuild the
 * whole list. The copy handler reads back the list already bound to the grid, so the report
 * matches the last load rather than a fresh query.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using QUADETRA.Services;

namespace QUADETRA.Views
{
    public partial class DriverCheckerView : UserControl
    {
        public DriverCheckerView()
        {
            InitializeComponent();
            LoadDriverStatus();
        }

        private void LoadDriverStatus()
        {
            // Each row pairs a display label with a status queried now, and the grid's list is
            // replaced as a whole on every load.
            var items = new List<DriverStatus>
            {
                new DriverStatus
                {
                    Name = "Morpho RD Service",
                    Status = GetStatus("Idemia_L1RD_Service")
                },

                new DriverStatus
                {
                    Name = "Mantra RD Service",
                    Status = GetStatus("MantraMIS100V2AVDM")
                },

                new DriverStatus
                {
                    Name = "PeriServices (Pinpad)",
                    Status = GetStatus("PinpadService")
                }
            };

            dgDrivers.ItemsSource = items;
        }

        /// <summary>
        /// Existence is checked first, so a missing service gets the not-installed label without a
        /// running check. Any installed service that ServiceHelper does not report as running gets
        /// the stopped label.
        /// </summary>
        private string GetStatus(string serviceName)
        {
            if (!ServiceHelper.ServiceExists(serviceName))
            {
                return "❌ Not Installed";
            }

            if (ServiceHelper.IsServiceRunning(serviceName))
            {
                return "🟢 Running";
            }

            return "🟡 Installed (Stopped)";
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDriverStatus();
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            // The cast yields null when nothing is bound or the bound list is of another type, and
            // then nothing is copied.
            var items = dgDrivers.ItemsSource as IEnumerable<DriverStatus>;

            if (items == null)
                return;

            System.Text.StringBuilder sb = new();

            sb.AppendLine("QUARILOR KIOSK TOOLS");
            sb.AppendLine("Driver Status Report");
            sb.AppendLine("--------------------------------");

            foreach (var item in items)
            {
                sb.AppendLine(
                    $"{item.Name} : {item.Status}");
            }

            Clipboard.SetText(sb.ToString());

            MessageBox.Show(
                "Driver status copied to clipboard.",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }


    /// <summary>
    /// One row of the driver grid. Both texts default to empty, so the copied report never prints a
    /// null value.
    /// </summary>
    public class DriverStatus
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
