/*
 * Hosts the navigation shell: every menu button builds a fresh view and places it in ccContent,
 * and each such change, like every Mantra or Peri action, reads the Morpho mode again into the
 * status line. When the window loads, a terms prompt runs, and any answer but Yes ends the
 * application after a modal notice. The Mantra and Peri buttons share one helper that runs the
 * ServiceHelper call on a pool thread. The update button streams download progress into pbUpdate
 * and txtUpdateStatus and picks one of three result messages.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using QUADETRA.Services;
using QUADETRA.Views;

namespace QUADETRA
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // InitializeComponent must come first, since ShowView writes to ccContent and
            // txtMorphoMode, which it creates.
            InitializeComponent();
            ShowView(new ServiceManagerView());
        }

        /// <summary>
        /// The disclaimer is asked at each start; nothing is stored.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(
                "This tool is provided as is, without warranty of any kind.\n\nDo you accept these terms?",
                "Terms",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
                return;

            // Shown modally with this window as owner, so Shutdown only runs once the notice has
            // been closed.
            new TermsAcceptanceRequiredWindow { Owner = this }.ShowDialog();

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Each view loads its data when it is created, so every navigation shows a new instance.
        /// </summary>
        private void ShowView(object view)
        {
            ccContent.Content = view;
            ShowMorphoMode();
        }

        private void ShowMorphoMode()
        {
            // Any MorphoMode value other than Sbi or Other, Unknown included, falls to the discard
            // arm and reads "Unknown".
            txtMorphoMode.Text = "Morpho Mode: " + ServiceHelper.GetMorphoMode() switch
            {
                MorphoMode.Sbi => "SBI",
                MorphoMode.Other => "Other Applications",
                _ => "Unknown"
            };
        }

        private void btnServiceManager_Click(object sender, RoutedEventArgs e) => ShowView(new ServiceManagerView());

        private void btnDriverChecker_Click(object sender, RoutedEventArgs e) => ShowView(new DriverCheckerView());

        private void btnSystemHealth_Click(object sender, RoutedEventArgs e) => ShowView(new SystemHealthView());

        private void btnRDConfiguration_Click(object sender, RoutedEventArgs e) => ShowView(new RDConfigurationView());

        private void btnLogs_Click(object sender, RoutedEventArgs e) => ShowView(new LogsView());

        private void btnAbout_Click(object sender, RoutedEventArgs e) => ShowView(new AboutView());

        private async void btnMantra_Click(object sender, RoutedEventArgs e)
        {
            await RunModeActionAsync(ServiceHelper.StartMantraService, "Mantra RD Service started successfully.");
        }

        private async void btnPeri_Click(object sender, RoutedEventArgs e)
        {
            await RunModeActionAsync(ServiceHelper.StartPeriService, "PeriServices started successfully.");
        }

        /// <summary>
        /// Runs off the UI thread with both buttons disabled, as RDConfigurationView runs its mode
        /// switches; the mode is read again afterwards, whether the action failed or not.
        /// </summary>
        private async Task RunModeActionAsync(Action action, string successMessage)
        {
            try
            {
                // Both buttons are disabled together so that a second mode action cannot start
                // while one still runs on the pool thread.
                btnMantra.IsEnabled = false;
                btnPeri.IsEnabled = false;

                // An exception thrown by the action on the pool thread is rethrown here by await
                // and reaches the catch below, so no success box is shown.
                await Task.Run(action);

                MessageBox.Show(
                    successMessage,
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
                btnMantra.IsEnabled = true;
                btnPeri.IsEnabled = true;
                // The mode is read in finally so that the label shows whatever state the action
                // left, whether it failed or not.
                ShowMorphoMode();
            }
        }

        private async void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stays disabled until the finally block, so the update cannot be started twice at
                // once.
                btnUpdate.IsEnabled = false;

                // Created on the UI thread, so each report comes back to it.
                var progress = new Progress<UpdateProgressInfo>(info =>
                {
                    pbUpdate.Value = info.Percentage;
                    txtUpdateStatus.Text = info.StatusText;
                });

                UpdateInstallationResult result = await UpdateService.DownloadAndInstallAsync(progress);

                // AlreadyUpToDate is checked first, so a result with both flags true still reads
                // as up to date; RestartRequired only chooses between the two success texts.
                string message = result.AlreadyUpToDate
                    ? "Application already up to date."
                    : result.RestartRequired
                        ? "Update/Upgrade Successful. Restart Windows to complete it."
                        : "Update/Upgrade Successful";

                MessageBox.Show(
                    message,
                    "Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnUpdate.IsEnabled = true;
            }
        }
    }
}
