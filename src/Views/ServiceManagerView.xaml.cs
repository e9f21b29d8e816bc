/*
 * Lists the services in KioskConfiguration.SupportedServices with their current state, filters
 * them with a search box, and starts, stops or restarts one of them. The full list is held in
 * _services. ApplyFilter derives what the grid shows from that list, and every load ends in
 * ApplyFilter so the current search stays applied. Each action button carries a service name in
 * its Tag. The handler shows a self-closing notice, runs the ServiceHelper call on a worker
 * thread, and then reloads the whole list so the statuses update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QUADETRA.Services;

namespace QUADETRA.Views
{
    public partial class ServiceManagerView : UserControl
    {
        /// <summary>
        /// The full list sorted by display name. It is replaced on each load, never edited in
        /// place, and GetDisplayName also reads from it.
        /// </summary>
        private List<ServiceRow> _services = new();

        public ServiceManagerView()
        {
            InitializeComponent();
            LoadServices();
        }

        private void LoadServices()
        {
            try
            {
                // A null status from ServiceHelper becomes "Not Installed", and any other status
                // is shown by its enum name, such as Running or StopPending.
                _services = KioskConfiguration.SupportedServices
                    .Select(service => new ServiceRow
                    {
                        ServiceName =
                            service.ServiceName,

                        DisplayName =
                            service.DisplayName,

                        Description =
                            service.Description,

                        Status =
                            ServiceHelper.GetServiceStatus(
                                    service.ServiceName)?
                                .ToString()
                            ?? "Not Installed"
                    })
                    .OrderBy(service => service.DisplayName)
                    .ToList();

                // Applying the filter again keeps the current search in effect after a refresh.
                ApplyFilter();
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

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadServices();
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Spaces around the search text are trimmed, and a blank search shows the whole list.
            string search = txtSearch.Text.Trim();

            if (string.IsNullOrWhiteSpace(search))
            {
                dgServices.ItemsSource = _services;
                return;
            }

            // Case-insensitive substring match on name, display name or description. For example,
            // "serv" matches a display name containing "Service". ToList gives the grid a new list
            // on each change.
            dgServices.ItemsSource = _services
                .Where(service =>
                    service.ServiceName.Contains(search,
                        StringComparison.OrdinalIgnoreCase)
                    ||
                    service.DisplayName.Contains(search,
                        StringComparison.OrdinalIgnoreCase)
                    ||
                    service.Description.Contains(search,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag is read as the service name. A null Tag would throw here and be
                // shown by the catch.
                string serviceName =
                    ((Button)sender).Tag.ToString()!;

                // The notice appears before the work starts and closes itself after about three
                // seconds, whether or not the action has finished by then.
                ShowServiceNotification(
                    "Starting Service...",
                    $"Please wait while {GetDisplayName(serviceName)} starts.");

                await Task.Run(() =>
                {
                    ServiceHelper.StartAnyService(serviceName);
                });

                // The reload comes after the awaited call, so the grid shows the state the service
                // has reached. Errors from ServiceHelper reach the catch through the await.
                LoadServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async void btnStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string serviceName =
                    ((Button)sender).Tag.ToString()!;

                ShowServiceNotification(
                    "Stopping Service...",
                    $"Please wait while {GetDisplayName(serviceName)} stops.");

                await Task.Run(() =>
                {
                    ServiceHelper.StopAnyService(serviceName);
                });

                LoadServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string serviceName =
                    ((Button)sender).Tag.ToString()!;

                ShowServiceNotification(
                    "Restarting Service...",
                    $"Please wait while {GetDisplayName(serviceName)} restarts.");

                await Task.Run(() =>
                {
                    ServiceHelper.RestartAnyService(serviceName);
                });

                LoadServices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive lookup in the loaded list, falling back to the raw service name when no
        /// row matches.
        /// </summary>
        private string GetDisplayName(string serviceName)
        {
            return _services
                .FirstOrDefault(service =>
                    service.ServiceName.Equals(
                        serviceName,
                        StringComparison.OrdinalIgnoreCase))?
                .DisplayName
                ?? serviceName;
        }

        /// <summary>
        /// Show is used instead of ShowDialog, so the calling handler goes on while the notice is
        /// visible.
        /// </summary>
        private static void ShowServiceNotification(string title, string message)
        {
            var notification = new NotificationWindow(title, message);
            notification.Show();
        }
    }
}
