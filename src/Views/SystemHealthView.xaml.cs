/*
 * Builds a health table of seven fixed rows: three services, network availability, OS version,
 * memory available to the .NET runtime, and free space on the system drive. Every row is computed
 * once, in the constructor, and this view has no refresh action. Each helper method catches its
 * own exceptions and returns fallback text, so one failing probe does not stop the grid from
 * filling.
 */
using QUADETRA.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;

namespace QUADETRA.Views
{


    /// <summary>
    /// Interaction logic for SystemHealthView.xaml
    /// </summary>
    public partial class SystemHealthView : UserControl
    {
        public SystemHealthView()
        {
            InitializeComponent();
            LoadHealthStatus();
        }

        /// <summary>
        /// The network row is true whenever any network connection is available, so "Connected"
        /// does not prove that the internet can be reached.
        /// </summary>
        private void LoadHealthStatus()
        {
            var items = new List<HealthItem>
            {
                new HealthItem
                {
                    Component = "Morpho RD Service",
                    Status = GetServiceStatus("Idemia_L1RD_Service"),
                    Remarks = "Fingerprint Authentication Service"
                },

                new HealthItem
                {
                    Component = "Mantra RD Service",
                    Status = GetServiceStatus("MantraMIS100V2AVDM"),
                    Remarks = "Fingerprint Authentication Service"
                },

                new HealthItem
                {
                    Component = "PeriServices",
                    Status = GetServiceStatus("PinpadService"),
                    Remarks = "Pinpad Service"
                },

                new HealthItem
                {
                    Component = "Internet Connection",
                    Status = NetworkInterface
                        .GetIsNetworkAvailable()
                        ? "Connected"
                        : "Disconnected",

                    Remarks = "Network Availability"
                },

                new HealthItem
                {
                    Component = "Operating System",
                    Status = Environment.OSVersion.VersionString,
                    Remarks = "Windows Version"
                },

                new HealthItem
                {
                    Component = "Available Memory",
                    Status = GetAvailableMemory(),
                    Remarks = ".NET Available Memory"
                },

                new HealthItem
                {
                    Component = "System Drive",
                    Status = GetDriveSpace(),
                    Remarks = "Available Disk Space"
                }
            };

            dgHealth.ItemsSource = items;
        }

        /// <summary>
        /// Returns short labels for Running and Stopped and the enum name for other states such as
        /// Paused. A null status gives "Unknown", and any exception is reported as not installed.
        /// </summary>
        private string GetServiceStatus(string serviceName)
        {
            try
            {
                if (!ServiceHelper.ServiceExists(serviceName))
                {
                    return "Not Installed";
                }

                var status =
                    ServiceHelper.GetServiceStatus(serviceName);

                if (status == ServiceControllerStatus.Running)
                {
                    return "Running";
                }

                if (status == ServiceControllerStatus.Stopped)
                {
                    return "Stopped";
                }

                return status?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Not Installed";
            }
        }

        private string GetAvailableMemory()
        {
            try
            {
                // TotalAvailableMemoryBytes is the memory the GC treats as available to this
                // process, not free physical memory. For example, 8589934592 bytes divided by 1024
                // three times shows as "8.00 GB".
                double gb =
                    GC.GetGCMemoryInfo()
                    .TotalAvailableMemoryBytes
                    / 1024d / 1024d / 1024d;

                return $"{gb:F2} GB";
            }
            catch
            {
                return "Unknown";
            }
        }

        private string GetDriveSpace()
        {
            try
            {
                // The root of the system directory is its drive. For example, C:\Windows\system32
                // gives C:\.
                string drive =
                    Path.GetPathRoot(
                        Environment.SystemDirectory);

                if (string.IsNullOrWhiteSpace(drive))
                {
                    return "Unknown";
                }

                DriveInfo di =
                    new DriveInfo(drive);

                // Reading space from a drive that is not ready would throw, so that case gets its
                // own label.
                if (!di.IsReady)
                {
                    return "Drive Not Ready";
                }

                // AvailableFreeSpace counts the space open to the current user, which can be less
                // than the drive's total free space. For example, 53687091200 bytes shows as
                // "50.00 GB Free".
                double available =
                    di.AvailableFreeSpace
                    / 1024d / 1024d / 1024d;

                return $"{available:F2} GB Free";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
